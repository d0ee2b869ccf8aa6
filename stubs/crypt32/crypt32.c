/* Stand-in for the Windows CryptoAPI library crypt32.dll (not the real one): the one function that
   ClassToken imports, CertSetCertificateContextProperty, accepts the property and returns TRUE.
   Built as libcrypt32.DLL.so beside CoreToken.dll, where Mono finds it for [DllImport("crypt32.DLL")]. */
int CertSetCertificateContextProperty(void *pCertContext, int dwPropId, int dwFlags, const void *pvData)
{
    return 1;
}
