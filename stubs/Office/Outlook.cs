// Stand-in for Outlook's primary interop assembly, which no registry serves here. Outlook is the
// host program and does not run here, so its Application object is a plain, empty class.
namespace Microsoft.Office.Interop.Outlook;

public class ApplicationClass
{
}
