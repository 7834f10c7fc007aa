/*
 * Each value places the ASN.1 tag class in bits 7–6 of an identifier octet.
 */
namespace System.Formats.Asn1
{
    public enum TagClass
    {
        Universal = 0x00,

        Application = 0x40,

        ContextSpecific = 0x80,

        Private = 0xC0,
    }
}
