/*
 * Holds Vietnamese message texts as static strings for input-file and certificate errors.
 * HubClientController throws InputFileNotSelected when a path was not picked first.
 */
namespace dalbeLix.Common
{
    internal class nExceptions
    {
        internal static string InputFileNotFound = "Không tìm thấy file đầu vào";
        internal static string InputFileNotSelected = "File đầu vào chưa được chọn qua getFileLocal";
        internal static string DigitalCertificateIsNotSet = "Không tìm thấy chứng thư số";
        internal static string InputCertificateNotFound = "Không tìm thấy chứng thư";

    }
}
