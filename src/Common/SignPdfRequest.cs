/*
 * Plain data shapes for PDF signing: a request holds serinumber, filePath, dataFile and a list of
 * SigInfo placements; a response holds status, message and a data string.
 */
using System;
using System.Collections.Generic;

namespace dalbeLix.Common
{
    public class SignPdfRequest
    {
        public String serinumber { get; set; }
        public String filePath { get; set; }
        public String dataFile { get; set; }
        public List<SigInfo> sig { get; set; }
    }
    public class SigInfo
    {
        /// <summary>
        /// These fields match PdfService.SignPdf's parameters, where type 2 draws only info and any
        /// other type draws image.
        /// </summary>
        public int type { get; set; }
        public float x { get; set; }
        public float y { get; set; }
        public float w { get; set; }
        public float h { get; set; }
        public int page { get; set; }
        public String image { get; set; }
        public String info { get; set; }
        public String sigField { get; set; }
    }
    public class SignPdfResponse
    {
        public int status { get; set; }
        public String message { get; set; }
        public String data { get; set; }
    }
}
