/*
 * Holds two compile-time constants for the update code: an origin address and an RSA public key
 * stored as RSAKeyValue XML.
 */
namespace ThreadsWriter.Updates {
    public static class UpdateTrust {
        /// <summary>
        /// As a const, this value is copied into each calling assembly when it is compiled, so
        /// changing it requires rebuilding those assemblies.
        /// </summary>
        public const string Origin = "https://release-feed.example";
        /// <summary>
        /// The XML holds only a base64 modulus and exponent, with no private parameters, in the
        /// layout RSA.FromXmlString reads.
        /// </summary>
        public const string PublicKey = "<RSAKeyValue><Modulus>0/qrA6UwhyX2BreyGOLYjsCUb+nz3haEGVbIE0LQmgyQIWvZqE6cDGCEL7yZZNJQZolKV7DPhvx416UfxLfrP8zXw6MaDmj9HIPyFotNj/0+od1fKSQaG5uQsDVb/RjpMssOkK9qXXP0yV2QBzrojiau/gwL5IefTNLesGGYnmkRxTelj5SWskPA3JJbs+Z25zvIE6CaUpqQOsOtPyIXcMr4YNPmnBorP+S+lS7MSvqr2OfxGaDYK01X1PykLR3Zr+zFrCUsg3ZHJpFonKsEklWDbHyHszStG0xZHyRx+/UaQJPt3N0T09dplVS91lqxcCPPWM2aSqFNrQK5Dh3sz2kDLBou8hpfK2GXi56XJXEytZgg5/fOqSTrD9qx4fcApsVP8FXsIkbALiZuK1912paLxyiKDjHPS+oRUzsyv3fHvDkQZeTOK/L0h+k/LvZAjP/3SljToHwd2q6flPIVT3uWvfpp5yiSe00JJFW6D+bmsE8KjsgjITvya5e3FNXB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
