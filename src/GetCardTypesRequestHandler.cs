/*
 * Answers GET requests on "/getcardtypes" with an indented JSON array of the card type names that
 * CardType.getCardTypes reports. Path and HttpMethod describe the route, and Invoke supplies the
 * delegate that builds the response body.
 */
using System;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;
using tr.gov.tubitak.uekae.esya.api.imza.Arac;
using tr.gov.tubitak.uekae.esya.api.crypto.tester.satek;
using tr.gov.tubitak.uekae.esya.api.imza.XAdES;
using tr.gov.tubitak.uekae.esya.asn.esya;
using tr.gov.tubitak.uekae.esya.api.smartcard.apdu;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.smartcard.commands;
using tr.gov.tubitak.uekae.esya.asn.cms;
using System.Net;
using Newtonsoft.Json;
using System.Linq;

namespace SmartCardSignature
{
    public class GetCardTypesRequestHandler : IRequestHandler
    {
      public string Path
      {
        get
        {
          return "/getcardtypes";
        }
      }

      public string HttpMethod
      {
        get
        {
          return "GET";
        }
      }

      /// <summary>
      /// Explicit interface implementation, so Invoke is reachable only through an IRequestHandler
      /// reference.
      /// </summary>
      Func<HttpListenerContext, string> IRequestHandler.Invoke
      {
        get
        {
          // The context is ignored. Serialization enumerates the lazy Select, so the card types
          // are read again on every request.
          return context => JsonConvert.SerializeObject(CardType.getCardTypes().Select(ct => ct.getName()), Formatting.Indented);
        }
      }
    }
}
