/*
 * Carries one item to sign: Ma, the base64 DLieuHash and, once signed, the base64 signature in
 * CKy.
 */
using System;

namespace dalbeLix.Common
{
    public class HashInfo
    {
        public String Ma { get; set; }
        public String DLieuHash { get; set; }
        public String CKy { get; set; }
    }
}
