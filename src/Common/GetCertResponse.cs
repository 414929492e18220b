/*
 * Response types for the certificate listing. GetCertResponse holds a status code, a message and a
 * list of DataCertResponse entries. Each entry describes one certificate: its serial, subject and
 * issuer names, PEM text, validity bounds and flags.
 */
using System;
using System.Collections.Generic;

namespace dalbeLix.Common
{
    public class GetCertResponse
    {
        public int status { get; set; }
        public List<DataCertResponse> data { get; set; }
        public String message { get; set; }
    }
    public class DataCertResponse
    {
        public String serinumber { get; set; }
        public String subjectDN { get; set; }
        public String issuedDN { get; set; }
        public String pemCert { get; set; }
        public bool valid { get; set; }
        public String validFrom { get; set; }
        public String validTo { get; set; }

        public String error { get; set; }

    }
}
