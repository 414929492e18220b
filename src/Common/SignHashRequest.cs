/*
 * Plain data shapes: a request holds serinumber and HashInfo items; a response holds status,
 * message and HashInfo data.
 */
using System;
using System.Collections.Generic;

namespace dalbeLix.Common
{
    public class SignHashRequest
    {
        public String serinumber { get; set; }
        public List<HashInfo> hash { get; set; }
    }
    public class SignHashResponse
    {
        public int status { get; set; }
        public String message { get; set; }
        public List<HashInfo> data { get; set; }
    }
}
