/*
 * Holds one log key-value entry: an optional label, the value as a string, and whether the entry
 * persists. Each constructor converts its input to a string. Constructors without a makePersistent
 * argument create non-persistent entries.
 */
namespace IxveVel;

public class cKeyValue
{
    public string? label;
    public string? value;
    public bool isPersistent;

    public cKeyValue(string v) : this(v, false)
    {
    }
    public cKeyValue(string v, string l) : this(v, false, l)
    {
    }
    public cKeyValue(int v) : this(v, false)
    {
    }
    public cKeyValue(int v, bool makePersistent, string? l = null)
    {
        this.label = l;
        this.value = v.ToString();
        this.isPersistent = makePersistent;
    }
    public cKeyValue(string v, bool makePersistent, string? l = null)
    {
        this.label = l;
        this.value = extensions.stripString(v);
        this.isPersistent = makePersistent;
    }
    /// <summary>
    /// A null bool gives a null value; otherwise the value is "True" or "False".
    /// </summary>
    public cKeyValue(bool? v, bool makePersistent, string? l = null)
    {
        this.label = l;
        if (!v.HasValue)
        {
            this.value = null;
        }
        else
        {
            this.value = v.Value.ToString();
        }
        this.isPersistent = makePersistent;
    }
}
