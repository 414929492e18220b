/*
 * Plain data shapes for signing requests: serinumber, filePath and dataFile, with SignXmlRequest
 * adding a dataBV string list and a cks string.
 */
using System;
using System.Collections.Generic;

namespace dalbeLix.Common
{
    public class SignOfficeRequest
    {
        public String serinumber { get; set; }
        public String filePath { get; set; }
        public String dataFile { get; set; }
    }
    public class SignXmlRequest : SignOfficeRequest
    {
        public List<String> dataBV { get; set; }
        public String cks { get; set; }
    }
}
