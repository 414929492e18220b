namespace dalbeLix.Common
{
    internal class nExceptions
    {
        internal static string InputFileNotFound = "Không tìm thấy file đầu vào";
        internal static string DigitalCertificateIsNotSet = "Không tìm thấy chứng thư số";
        internal static string InputCertificateNotFound = "Không tìm thấy chứng thư";

    }
}
