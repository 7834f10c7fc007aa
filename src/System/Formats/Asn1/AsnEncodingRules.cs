/*
 * Names the ASN.1 encoding rule sets BER, CER and DER, numbered 0 to 2.
 */
namespace System.Formats.Asn1
{
    public enum AsnEncodingRules
    {
        BER = 0,

        CER = 1,

        DER = 2,
    }
}
