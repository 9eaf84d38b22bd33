namespace LanmeLio
{
    // Result of an Authenticode inspection.
    class SignatureInfo
    {
        public bool Signed;
        public bool Valid;
        public string SignerSubject;     // signing certificate subject
        public string Thumbprint;        // signing certificate SHA-1 thumbprint (hex, no spaces)
        public bool ChainsToExpectedSigner;
        public string Note;
    }
}
