// Stand-in for TÜBİTAK's MA3 e-signature API, which no package registry serves. It holds only what
// GetCardTypesRequestHandler uses: CardType.getCardTypes() and getName(), with the card type names
// that SmartCardManager knows, in its order; the other namespaces that the handler imports are
// declared empty so its usings resolve.
using System.Linq;

namespace tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11
{
    public class CardType
    {
        private static readonly string[] Names =
        {
            "AKIS", "AKIS_KK", "ALADDIN", "KOBIL", "SAFESIGN", "ATIKKG", "ATIKHSM", "CARDOS", "ACS", "AEPKEYPER",
            "DATAKEY", "GEMPLUS", "GEMALTO", "KEYCORP", "NETID", "Net-ID", "NCIPHER", "SAFENET", "SEFIROT", "TKART",
            "UTIMACO", "UTIMACO_R2", "DIRAKHSM", "DiRAK_HSM", "OPENDNSSOFTHSM", "PROCENNEHSM", "UNKNOWN", "EGUVEN", "OPENSC"
        };

        private readonly string name;

        private CardType(string name)
        {
            this.name = name;
        }

        public static CardType[] getCardTypes() => Names.Select(n => new CardType(n)).ToArray();

        public string getName() => name;
    }
}

namespace tr.gov.tubitak.uekae.esya.api.imza.Arac { }
namespace tr.gov.tubitak.uekae.esya.api.crypto.tester.satek { }
namespace tr.gov.tubitak.uekae.esya.api.imza.XAdES { }
namespace tr.gov.tubitak.uekae.esya.asn.esya { }
namespace tr.gov.tubitak.uekae.esya.api.smartcard.apdu { }
namespace tr.gov.tubitak.uekae.esya.api.asn.x509 { }
namespace tr.gov.tubitak.uekae.esya.api.smartcard.commands { }
namespace tr.gov.tubitak.uekae.esya.asn.cms { }
