// Stand-in for the Windows certificate picker (System.Security's X509Certificate2UI), which Mono
// does not implement. No window is shown: it hands back the first certificate offered, as a user
// who accepts the list would.
namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates,
            string title, string message, X509SelectionFlag selectionFlag)
        {
            var selected = new X509Certificate2Collection();
            if (certificates.Count > 0)
                selected.Add(certificates[0]);
            return selected;
        }
    }
}
