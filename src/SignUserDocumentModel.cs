/*
 * Plain data holder with two Guid identifiers and two flags, which default to Guid.Empty and
 * false.
 */
using System;

namespace SmartCardSignature
{
    public class SignUserDocumentModel
    {
        public Guid CustomerId { get; set; }
        public Guid UserAccountId { get; set; }
        public bool GeneratePk { get; set; }
        public bool GenerateGb { get; set; }
    }
}
