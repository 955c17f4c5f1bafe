/*
 * Shapes the JSON configuration for System.Text.Json: which broker the client uses, the connection
 * settings per broker and environment, and invoicing defaults. Properties marked JsonRequired must
 * appear in the JSON, or deserialization throws. Broker settings are immutable apart from
 * credentials and are filled through their JsonConstructor constructors, whose parameter names
 * match the property names. InvAgent.SelectBroker reads only one of the five optional broker
 * properties, chosen by Broker and the run environment, while the Invoicing section feeds invoice
 * creation and supplies the seller contact.
 */
using System.Text.Json.Serialization;

using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoInvAgent
{
    internal sealed class InvAgentSettings
    {
        [JsonRequired]
        public InvClientSettings InvClient { get; set; }

        [JsonRequired]
        public InvoicingSettings Invoicing { get; set; }


        /// <summary>
        /// Only the broker entry matching Broker and the environment is read, so the other entries
        /// can be left out of the JSON.
        /// </summary>
        public sealed class InvClientSettings
        {
            public FinaProdB2BSettings? FinaProdB2B { get; set; }

            public FinaProdB2GSettings? FinaProdB2G { get; set; }

            public FinaPrezSettings? FinaPrez { get; set; }

            public MerProdSettings? MerProd { get; set; }

            public MerPrezSettings? MerPrez { get; set; }

            [JsonRequired]
            public AdriasoftClientSettings AdriasoftClient { get; set; }

            [JsonRequired]
            public Brokers Broker { get; set; }


            /// <summary>
            /// The first member is 0, the enum default, yet Broker is still required in the JSON.
            /// </summary>
            public enum Brokers
            {
                FinaB2B = 0,
                FinaB2G,
                Mer,
            }


            /// <summary>
            /// Address is required for every broker; SoftwareId may be absent.
            /// </summary>
            public abstract class BrokerSettings
            {
                public BrokerSettings(string address, string softwareId)
                {
                    Address = address;
                    SoftwareId = softwareId;
                }


                [JsonRequired]
                public string Address { get; }

                public string? SoftwareId { get; }

                /// <summary>
                /// The base class returns null, and JsonIgnore omits the property on serialization
                /// while it is null; only the two test-environment classes override it with a value
                /// from their constructor.
                /// </summary>
                [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
                public virtual string? PrezSellerOib { get => null; }
            }


            public abstract class FinaSettings : BrokerSettings
            {
                protected FinaSettings(string appCertThumbprint, string address, string softwareId)
                    : base(address, softwareId)
                {
                    AppCertThumbprint = appCertThumbprint;
                }


                [JsonRequired]
                public string AppCertThumbprint { get; }
            }


            /// <summary>
            /// Inheritance ties each environment variant to a broker kind: the production B2B class
            /// and the test class derive from this class, while the production B2G class derives
            /// from FinaB2GSettings.
            /// </summary>
            public class FinaB2BSettings : FinaSettings
            {
                [JsonConstructor]
                public FinaB2BSettings(string appCertThumbprint, string address, string softwareId) : base(appCertThumbprint, address, softwareId)
                {
                }
            }


            public class FinaB2GSettings : FinaSettings
            {
                [JsonConstructor]
                public FinaB2GSettings(string appCertThumbprint, string address, string softwareId) : base(appCertThumbprint, address, softwareId)
                {
                }
            }


            public sealed class FinaProdB2BSettings : FinaB2BSettings
            {
                [JsonConstructor]
                public FinaProdB2BSettings(string appCertThumbprint, string address, string softwareId) : base(appCertThumbprint, address, softwareId)
                {
                }
            }


            public sealed class FinaProdB2GSettings : FinaB2GSettings
            {
                [JsonConstructor]
                public FinaProdB2GSettings(string appCertThumbprint, string address, string softwareId) : base(appCertThumbprint, address, softwareId)
                {
                }
            }


            /// <summary>
            /// SelectBroker uses it for the test environment of both the B2B and the B2G broker
            /// values, even though it derives from the B2B class.
            /// </summary>
            public sealed class FinaPrezSettings : FinaB2BSettings
            {
                [JsonConstructor]
                public FinaPrezSettings(string appCertThumbprint, string address, string softwareId, string prezSellerOib) : base(appCertThumbprint, address, softwareId)
                {
                    PrezSellerOib = prezSellerOib;
                }


                public override string PrezSellerOib { get; }
            }


            public abstract class MerSettings : BrokerSettings
            {
                protected MerSettings(string userName, string password, string address, string softwareId)
                    : base(address, softwareId)
                {
                    UserName = userName;
                    Password = password;
                }


                /// <summary>
                /// The credentials are required and, unlike the other broker fields, can be changed
                /// after construction.
                /// </summary>
                [JsonRequired]
                public string UserName { get; set; }

                [JsonRequired]
                public string Password { get; set; }
            }


            public sealed class MerProdSettings : MerSettings
            {
                [JsonConstructor]
                public MerProdSettings(string userName, string password, string address, string softwareId) : base(userName, password, address, softwareId)
                {
                }
            }


            public sealed class MerPrezSettings : MerSettings
            {
                [JsonConstructor]
                public MerPrezSettings(string userName, string password, string address, string softwareId, string prezSellerOib) : base(userName, password, address, softwareId)
                {
                    PrezSellerOib = prezSellerOib;
                }


                public override string PrezSellerOib { get; }
            }


            /// <summary>
            /// Required whatever the broker; SelectBroker passes it to every client it builds.
            /// </summary>
            public sealed class AdriasoftClientSettings
            {
                [JsonConstructor]
                public AdriasoftClientSettings(string licenseeOib)
                {
                    LicenseeOib = licenseeOib;
                }


                [JsonRequired]
                public string LicenseeOib { get; }
            }
        }


        public sealed class InvoicingSettings
        {
            /// <summary>
            /// Required; as a ushort it holds 0 to 65535 days.
            /// </summary>
            [JsonRequired]
            public ushort PaymenDueInDays { get; set; }

            public string? PaymentMeansTextTemplate { get; set; }

            public string? ItemName { get; set; }

            public string? ItemClassificationId { get; set; }

            /// <summary>
            /// Optional; passed as the seller contact both to the broker client and to the payer
            /// profile lookup during sending.
            /// </summary>
            public InvoicePartyContact? SellerContact { get; set; }
        }
    }
}
