/*
 * Enumerations for byte order and control unit families.
 */
namespace DorvoRia
{
    /// <summary>
    /// Big is zero and Lit is one, following declaration order.
    /// </summary>
    public enum eEndian
    {
        Big,
        Lit
    }

    public enum eECUFamily
    {
        /// <summary>Engine ECU family</summary>
        Engine,
        /// <summary>ABS ECU family</summary>
        ABS,
        /// <summary>Airbag ECU family</summary>
        Airbag,
        /// <summary>GearBox ECU family</summary>
        Gearbox
    }
}
