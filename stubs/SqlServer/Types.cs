// Stand-in for SQL Server: column types, value conversion and comparison.
using System.Globalization;
using System.Text;

/// <summary>
/// A SQL Server type: its name, a size in characters or bytes (-1 for max) and, for decimal,
/// precision and scale; datetime2 and time keep their fractional digits in Scale.
/// </summary>
sealed class SqlType
{
    public string Name;
    public int Size;
    public byte Precision, Scale;

    public SqlType(string name, int size = 0, byte precision = 0, byte scale = 0)
    {
        Name = name.ToLowerInvariant();
        Size = size; Precision = precision; Scale = scale;
        if (Name == "numeric") Name = "decimal";
        if (Name == "decimal" && Precision == 0) { Precision = 18; }
        if ((Name == "datetime2" || Name == "time") && size == 0 && precision == 0) Scale = scale == 0 ? (byte)7 : scale;
    }

    public static readonly SqlType Int = new("int"), BigInt = new("bigint"), Bit = new("bit"), Float = new("float"),
        DateTime = new("datetime"), Guid = new("uniqueidentifier");
    public static SqlType NVarChar(int n) => new("nvarchar", n);
    public static SqlType VarChar(int n) => new("varchar", n);

    public bool IsString => Name is "char" or "varchar" or "nchar" or "nvarchar";
    public bool IsUnicode => Name is "nchar" or "nvarchar";
    public bool IsBinary => Name is "binary" or "varbinary";
    public bool IsInteger => Name is "tinyint" or "smallint" or "int" or "bigint";
    public bool IsNumeric => IsInteger || Name is "bit" or "decimal" or "float" or "real" or "money";
    public bool IsDate => Name is "date" or "datetime" or "datetime2" or "smalldatetime";

    /// <summary>Type precedence: the higher wins when two types meet in an expression.</summary>
    public int Precedence => Name switch
    {
        "datetime2" => 30, "datetime" => 29, "smalldatetime" => 28, "date" => 27, "time" => 26, "float" => 25, "real" => 24,
        "decimal" => 23, "money" => 22, "bigint" => 21, "int" => 20, "smallint" => 19, "tinyint" => 18, "bit" => 17,
        "uniqueidentifier" => 10, "nvarchar" => 9, "nchar" => 8, "varchar" => 7, "char" => 6, "varbinary" => 5, "binary" => 4,
        _ => 0
    };

    /// <summary>Type id as sys.columns.system_type_id gives it.</summary>
    public int SystemTypeId => Name switch
    {
        "int" => 56, "bigint" => 127, "smallint" => 52, "tinyint" => 48, "bit" => 104, "decimal" => 106, "float" => 62,
        "real" => 59, "char" => 175, "varchar" => 167, "nchar" => 239, "nvarchar" => 231, "date" => 40, "datetime" => 61,
        "datetime2" => 42, "uniqueidentifier" => 36, "varbinary" => 165, "binary" => 173, "time" => 41, "money" => 60,
        "smalldatetime" => 58, _ => 0
    };

    /// <summary>Storage length as sys.columns.max_length gives it (-1 for max).</summary>
    public int MaxLength => Name switch
    {
        "int" => 4, "bigint" => 8, "smallint" => 2, "tinyint" => 1, "bit" => 1, "float" => 8, "real" => 4, "date" => 3,
        "datetime" => 8, "uniqueidentifier" => 16, "decimal" => Precision <= 9 ? 5 : Precision <= 19 ? 9 : Precision <= 28 ? 13 : 17,
        "datetime2" => Scale <= 2 ? 6 : Scale <= 4 ? 7 : 8, "time" => Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5, "money" => 8,
        "smalldatetime" => 4,
        _ => Size < 0 ? -1 : IsUnicode ? Size * 2 : Size
    };

    public override string ToString() => Name switch
    {
        "char" or "varchar" or "nchar" or "nvarchar" or "binary" or "varbinary" => $"{Name}({(Size < 0 ? "max" : Size.ToString())})",
        "decimal" => $"decimal({Precision},{Scale})",
        "datetime2" or "time" => $"{Name}({Scale})",
        _ => Name
    };

    /// <summary>
    /// Parses a type as written in T-SQL, e.g. "nvarchar(50)", "decimal(10,2)", "varchar(max)".
    /// </summary>
    public static SqlType Parse(string name, IList<string> args)
    {
        name = name.ToLowerInvariant().Trim('[', ']');
        int a0 = args.Count > 0 ? (args[0].Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(args[0])) : 0;
        switch (name)
        {
            case "char": case "varchar": case "nchar": case "nvarchar": case "binary": case "varbinary":
                int limit = name is "nchar" or "nvarchar" ? 4000 : 8000;
                if (a0 > limit) throw new SqlError(131, $"The size ({a0}) given to the type '{name}' exceeds the maximum allowed for any data type ({limit}).");
                // A type written without a length gets 30 here for varchar, nvarchar and
                // varbinary, which is what SQL Server uses only inside CAST and CONVERT. In a
                // column or variable declaration SQL Server gives such a type a length of 1.
                return new SqlType(name, args.Count > 0 ? a0 : (name is "varchar" or "nvarchar" or "varbinary") && args.Count == 0 ? 30 : 1);
            case "decimal": case "numeric":
                return new SqlType(name, 0, (byte)(args.Count > 0 ? a0 : 18), (byte)(args.Count > 1 ? int.Parse(args[1]) : 0));
            case "datetime2": case "time":
                return new SqlType(name, 0, 1, (byte)(args.Count > 0 ? a0 : 7));
            case "int": case "bigint": case "smallint": case "tinyint": case "bit": case "float": case "real": case "date":
            case "datetime": case "uniqueidentifier": case "money": case "smalldatetime":
                return new SqlType(name);
            case "sysname":
                return NVarChar(128);
            default:
                throw new SqlError(2715, $"Column, parameter, or variable: Cannot find data type {name}.");
        }
    }

    static readonly DateTime Epoch1900 = new(1900, 1, 1);

    /// <summary>
    /// Converts a value to this type as CONVERT would; null stays null.
    /// </summary>
    public object Convert(object v)
    {
        if (v == null) return null;
        try
        {
            switch (Name)
            {
                case "bit":
                    // In this stub any string other than '1' or 'true' becomes false. SQL Server
                    // instead reads numeric text by value, so '2' gives 1, and it rejects other
                    // text with a conversion error.
                    return v switch { bool b => b, string s => s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase), _ => System.Convert.ToDecimal(v) != 0 };
                case "tinyint": case "smallint": case "int": case "bigint":
                {
                    decimal d = v switch { bool b => b ? 1 : 0, string s => decimal.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture), double f => (decimal)Math.Truncate(f), _ => System.Convert.ToDecimal(v) };
                    d = decimal.Truncate(d);
                    (decimal lo, decimal hi) = Name switch { "tinyint" => (0m, 255m), "smallint" => (short.MinValue, short.MaxValue), "int" => (int.MinValue, int.MaxValue), _ => (long.MinValue, long.MaxValue) };
                    if (d < lo || d > hi) throw new SqlError(8115, $"Arithmetic overflow error converting expression to data type {Name}.");
                    return Name == "bigint" ? (long)d : Name == "int" ? (int)d : Name == "smallint" ? (short)d : (object)(byte)d;
                }
                case "decimal": case "money":
                {
                    decimal d = v switch { bool b => b ? 1 : 0, string s => decimal.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture), _ => System.Convert.ToDecimal(v) };
                    d = Math.Round(d, Name == "money" ? 4 : Scale, MidpointRounding.AwayFromZero);
                    if (Name == "decimal" && Math.Abs(d) >= (decimal)Math.Pow(10, Precision - Scale)) throw new SqlError(8115, $"Arithmetic overflow error converting to data type {this}.");
                    return d;
                }
                case "float": return v is string fs ? double.Parse(fs, CultureInfo.InvariantCulture) : v is bool fb ? (fb ? 1d : 0d) : System.Convert.ToDouble(v);
                case "real": return v is string rs ? float.Parse(rs, CultureInfo.InvariantCulture) : System.Convert.ToSingle(v);
                case "char": case "varchar": case "nchar": case "nvarchar":
                {
                    string s = ToText(v);
                    if (Size > 0 && s.Length > Size)
                    {
                        if (v is string) s = s.Substring(0, Size);
                        else throw new SqlError(8115, $"Arithmetic overflow error converting expression to data type {Name}.");
                    }
                    // char and nchar results are not padded with trailing blanks up to the
                    // declared size here, unlike SQL Server.
                    return s;
                }
                // Numbers become dates here by counting days from the datetime epoch. SQL Server
                // refuses an explicit conversion from int or decimal to date.
                case "date": return ToDate(v).Date;
                case "datetime": case "smalldatetime": case "datetime2":
                {
                    DateTime d = ToDate(v);
                    if (Name == "datetime") d = Epoch1900.AddDays((d - Epoch1900).Days).AddTicks((long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)) * TimeSpan.TicksPerSecond / 300);
                    // This stub cuts off extra fractional digits, while SQL Server rounds them
                    // when it lowers datetime2 precision.
                    if (Name == "datetime2") { long unit = (long)Math.Pow(10, 7 - Scale); d = new DateTime(d.Ticks / unit * unit); }
                    return d;
                }
                case "time": return v is TimeSpan t ? t : ToDate(v).TimeOfDay;
                case "uniqueidentifier": return v is Guid g ? g : v is byte[] gb ? new Guid(gb) : System.Guid.Parse(ToText(v));
                case "binary": case "varbinary":
                {
                    byte[] b = v switch { byte[] bb => bb, string s => Encoding.Latin1.GetBytes(s), Guid gg => gg.ToByteArray(), int i => BitConverter.GetBytes(i).Reverse().ToArray(), _ => throw new SqlError(529, $"Explicit conversion to {Name} is not allowed.") };
                    return Size > 0 && b.Length > Size ? b.Take(Size).ToArray() : b;
                }
            }
        }
        catch (FormatException)
        {
            throw new SqlError(Name == "uniqueidentifier" ? 8169 : IsDate ? 241 : 245, $"Conversion failed when converting the value '{ToText(v)}' to data type {Name}.");
        }
        catch (OverflowException)
        {
            throw new SqlError(8115, $"Arithmetic overflow error converting expression to data type {Name}.");
        }
        throw new SqlError(529, $"Explicit conversion to data type {Name} is not allowed.");
    }

    static DateTime ToDate(object v) => v switch
    {
        DateTime d => d,
        DateTimeOffset o => o.DateTime,
        string s => System.DateTime.Parse(s, CultureInfo.InvariantCulture),
        _ => Epoch1900.AddDays(System.Convert.ToDouble(v))
    };

    public static string ToText(object v) => v switch
    {
        null => null,
        string s => s,
        bool b => b ? "1" : "0",
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        Guid g => g.ToString().ToUpperInvariant(),
        byte[] b => "0x" + System.Convert.ToHexString(b),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString()
    };

    /// <summary>
    /// The type of a value that has no declared type (a literal or a parameter's value).
    /// </summary>
    public static SqlType Of(object v) => v switch
    {
        null => Int,
        bool => Bit,
        byte => new SqlType("tinyint"),
        short => new SqlType("smallint"),
        int => Int,
        long => BigInt,
        decimal d => new SqlType("decimal", 0, 38, (byte)Math.Min(38, (decimal.GetBits(d)[3] >> 16) & 0xFF)),
        double => Float,
        float => new SqlType("real"),
        System.DateTime => new SqlType("datetime2", 0, 1, 7),
        System.Guid => Guid,
        byte[] b => new SqlType("varbinary", Math.Max(1, b.Length)),
        string s => NVarChar(Math.Max(1, s.Length)),
        _ => NVarChar(4000)
    };

    /// <summary>
    /// Compares two non-null values; text ignores case and trailing blanks as the default
    /// collation does.
    /// </summary>
    public static int Compare(object a, object b)
    {
        // Text order here follows upper-cased code points, not the dictionary order of the default
        // collation, so punctuation and accented letters can sort differently than in SQL Server.
        if (a is string sa && b is string sb)
            return string.Compare(sa.TrimEnd(), sb.TrimEnd(), StringComparison.OrdinalIgnoreCase);
        if (a is string && b is not string) a = Of(b).Convert(a);
        else if (b is string && a is not string) b = Of(a).Convert(b);
        if (a is bool ba) a = ba ? 1 : 0;
        if (b is bool bb) b = bb ? 1 : 0;
        if (IsNumber(a) && IsNumber(b))
        {
            if (a is double or float || b is double or float) return System.Convert.ToDouble(a).CompareTo(System.Convert.ToDouble(b));
            return System.Convert.ToDecimal(a).CompareTo(System.Convert.ToDecimal(b));
        }
        if (a is DateTime da && b is DateTime db) return da.CompareTo(db);
        if (a is Guid ga && b is Guid gb) return ga.CompareTo(gb);
        if (a is byte[] xa && b is byte[] xb) return System.Convert.ToHexString(xa).CompareTo(System.Convert.ToHexString(xb));
        return string.Compare(ToText(a), ToText(b), StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsNumber(object v) => v is byte or short or int or long or decimal or double or float;
}

/// <summary>An error that goes back to the client as a TDS ERROR token.</summary>
sealed class SqlError : Exception
{
    public int Number;
    public byte Class;
    public SqlError(int number, string message, byte severity = 16) : base(message) { Number = number; Class = severity; }
}
