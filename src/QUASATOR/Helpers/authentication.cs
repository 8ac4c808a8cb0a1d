/*
 * Defines a SOAP header carrying two public string fields, userid and password, alongside web
 * service messages.
 */
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace QUASATOR.Helpers
{
    public class authentication : SoapHeader
    {
        public string userid;
        public string password;
   }
}
