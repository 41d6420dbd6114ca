/*
 * Declares an empty class whose only member is a parameterless constructor that does nothing.
 */
namespace IxveVel
{
    public class ECDH
    {
        public ECDH()
        {
        }
    }
}
