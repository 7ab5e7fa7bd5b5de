using PDF2DOCXCSCL.ServiceReference1;

namespace PDF2DOCXCSCL
{
    /// <summary>
    /// Holds what every job shares: the one client of the conversion service, built from the
    /// endpoint in App.config, and the Overwrite switch of the command line.
    /// </summary>
    static class Pdf2DocxHelper
    {
        internal static WSTService2Client client = new WSTService2Client();
        internal static bool Overwrite { get; set; }
    }
}
