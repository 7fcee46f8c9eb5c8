/*
 * Identification document nested in each record sent; both dates are optional.
 */
using System;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaApiDocIdent
    {
        public DateTime? ExpiryDate { get; set; }
        public DateTime? IssueDate { get; set; }
        public string Number { get; set; }
        public int TypeID { get; set; }
    }
}
