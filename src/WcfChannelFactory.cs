/*
 * Builds a WCF client endpoint from a configuration file named at run time, not from the
 * application's own configuration. The constructors store the file path and optional name and
 * address filters, set fieldsSet, then call InitializeEndpoint, which runs CreateDescription.
 * CreateDescription opens the file, picks the first client endpoint that matches the channel's
 * contract and the filters, and fills in the missing address (identity from GetIdentity), binding
 * (CreateBinding with GetBinding), behaviors (AddBehaviors) and name. ApplyConfiguration is
 * overridden to do nothing, so the endpoint keeps only what CreateDescription set.
 */
using System;
using System.ServiceModel;
using System.IO;
using System.Configuration;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace WcfClientLibrary
{
    public class WcfChannelFactory<TChannel> : ChannelFactory<TChannel>
    {
        /// <summary>
        /// Full path of the configuration file that CreateDescription reads; if the file does not
        /// exist, CreateDescription throws FileNotFoundException.
        /// </summary>
        private string configurationFilename = null;
        /// <summary>
        /// Optional filter on an endpoint's name attribute; null or empty matches any name.
        /// </summary>
        private string endpointConfigurationName = null;
        /// <summary>
        /// Optional filter on an endpoint's address, compared with Uri equality; null matches any
        /// address.
        /// </summary>
        private Uri endpointConfigurationAddress = null;
        /// <summary>
        /// Stays false while the base constructor runs, so CreateDescription returns the plain base
        /// description until the fields above are set.
        /// </summary>
        private bool fieldsSet = false;

        /// <summary>
        /// Uses no name or address filter, so the first endpoint in the file for the contract is
        /// taken.
        /// </summary>
        public WcfChannelFactory(string configurationFilename)
            : base(typeof(TChannel))
        {
            this.configurationFilename = configurationFilename;
            // Endpoint setup calls CreateDescription, which reads the fields, so they are set
            // first. Mono's base constructor calls it earlier too, before they are set.
            fieldsSet = true;
            this.InitializeEndpoint((string)null, null);
        }

        public WcfChannelFactory(string configurationFilename, string endpointConfigurationName, EndpointAddress endpointAddress)
            : base(typeof(TChannel))
        {
            this.configurationFilename = configurationFilename;
            this.endpointConfigurationName = endpointConfigurationName;
            if (endpointAddress != null)
            {
                // Only the Uri is kept as a filter; the identity and headers of endpointAddress
                // take no part in matching.
                endpointConfigurationAddress = endpointAddress.Uri;
            }
            fieldsSet = true;
            this.InitializeEndpoint(endpointConfigurationName, endpointAddress);
        }

        /// <summary>
        /// Returns the base description completed from the mapped file, or throws if the file is
        /// missing or no endpoint matches.
        /// </summary>
        protected override ServiceEndpoint CreateDescription()
        {
            if (!fieldsSet)
            {
                return base.CreateDescription();
            }
            if (!File.Exists(configurationFilename))
            {
                throw new FileNotFoundException(string.Format("Не найден конфигурационный файл \"{0}\" для WCF клиента", configurationFilename));
            }
            // The base description supplies the contract, whose ConfigurationName is matched
            // against each endpoint's contract attribute, e.g. "WcfServerReference.IWcfServices"
            // for IWcfServices.
            ServiceEndpoint serviceEndpoint = base.CreateDescription();
            ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = configurationFilename;
            // Mapping the path as an exe configuration lets this file be read apart from the
            // process's own configuration; ConfigurationUserLevel.None adds no per-user file.
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            ServiceModelSectionGroup configSectionGroup = ServiceModelSectionGroup.GetSectionGroup(config);
            ChannelEndpointElement channelEndpointElement = null;
            // The first endpoint that passes all three checks wins. Example: name "main" and a
            // null address select the first endpoint with the matching contract and name "main",
            // whatever its address.
            foreach (ChannelEndpointElement currentchannelEndpointElement in configSectionGroup.Client.Endpoints)
            {
                if (currentchannelEndpointElement.Contract == serviceEndpoint.Contract.ConfigurationName)
                {
                    if (string.IsNullOrEmpty(endpointConfigurationName) || endpointConfigurationName == currentchannelEndpointElement.Name)
                    {
                        if (endpointConfigurationAddress == null || endpointConfigurationAddress == currentchannelEndpointElement.Address)
                        {
                            channelEndpointElement = currentchannelEndpointElement;
                            break;
                        }
                    }
                }
            }
            if (channelEndpointElement != null)
            {
                // A value already on the endpoint takes precedence over the file; the identity
                // from GetIdentity may be null.
                if (serviceEndpoint.Address == null)
                {
                    serviceEndpoint.Address = new EndpointAddress(channelEndpointElement.Address, GetIdentity(channelEndpointElement.Identity), channelEndpointElement.Headers.Headers);
                }
                if (serviceEndpoint.Binding == null)
                {
                    // The binding can stay null when CreateBinding finds no configured bindings or
                    // an unlisted binding type.
                    serviceEndpoint.Binding = CreateBinding(channelEndpointElement.Binding, channelEndpointElement.BindingConfiguration, configSectionGroup);
                }
                // Behaviors are added only to an endpoint that has none yet but ClientCredentials
                // (Mono's base description holds it, .NET adds it later), so the configured set is
                // not added twice.
                if ((serviceEndpoint.Behaviors.Count == serviceEndpoint.Behaviors.FindAll<ClientCredentials>().Count) && !string.IsNullOrEmpty(channelEndpointElement.BehaviorConfiguration))
                {
                    AddBehaviors(channelEndpointElement.BehaviorConfiguration, serviceEndpoint, configSectionGroup);
                }
                // Uses the contract string from the file, not the endpoint's name attribute.
                serviceEndpoint.Name = channelEndpointElement.Contract;
            }
            else
            {
                // The four messages differ only in which filters were given; every one throws
                // ArgumentException.
                if (string.IsNullOrEmpty(endpointConfigurationName) && (endpointConfigurationAddress == null))
                {
                    throw new System.ArgumentException(string.Format("В конфигурационном файле нет определения конечной точки с контрактом \"{0}\" для клиента WCF сервера", serviceEndpoint.Contract.ConfigurationName));
                }
                else if (endpointConfigurationAddress == null)
                {
                    throw new System.ArgumentException(string.Format("В конфигурационном файле нет определения конечной точки с контрактом \"{0}\" и именем \"{1}\" для клиента WCF сервера", serviceEndpoint.Contract.ConfigurationName, endpointConfigurationName));
                }
                else if (string.IsNullOrEmpty(endpointConfigurationName))
                {
                    throw new System.ArgumentException(string.Format("В конфигурационном файле нет определения конечной точки с контрактом \"{0}\" и адресом \"{1}\" для клиента WCF сервера", serviceEndpoint.Contract.ConfigurationName, endpointConfigurationAddress));
                }
                else
                {
                    throw new System.ArgumentException(string.Format("В конфигурационном файле нет определения конечной точки с контрактом \"{0}\", именем \"{1}\" и адресом \"{2}\" для клиента WCF сервера", serviceEndpoint.Contract.ConfigurationName, endpointConfigurationName, endpointConfigurationAddress));
                }
            }
            return serviceEndpoint;
        }

        /// <summary>
        /// Tests the identity attributes in a fixed order (UPN, SPN, DNS, RSA, certificate) and
        /// uses the first one that is set explicitly in the file; returns null when none is set.
        /// </summary>
        private EndpointIdentity GetIdentity(IdentityElement identityElement)
        {
            PropertyInformationCollection properties = identityElement.ElementInformation.Properties;
            if (properties["userPrincipalName"].ValueOrigin != PropertyValueOrigin.Default)
            {
                return EndpointIdentity.CreateUpnIdentity(identityElement.UserPrincipalName.Value);
            }
            else if (properties["servicePrincipalName"].ValueOrigin != PropertyValueOrigin.Default)
            {
                return EndpointIdentity.CreateSpnIdentity(identityElement.ServicePrincipalName.Value);
            }
            else if (properties["dns"].ValueOrigin != PropertyValueOrigin.Default)
            {
                return EndpointIdentity.CreateDnsIdentity(identityElement.Dns.Value);
            }
            else if (properties["rsa"].ValueOrigin != PropertyValueOrigin.Default)
            {
                return EndpointIdentity.CreateRsaIdentity(identityElement.Rsa.Value);
            }
            else if (properties["certificate"].ValueOrigin != PropertyValueOrigin.Default)
            {
                X509Certificate2Collection supportingCertificates = new X509Certificate2Collection();
                // The certificate's encodedValue is base64 and may hold several certificates; all
                // of them are imported.
                supportingCertificates.Import(Convert.FromBase64String(identityElement.Certificate.EncodedValue));
                if (supportingCertificates.Count == 0)
                {
                    throw new InvalidOperationException("Невозможно загрузить удостоверение по сертификату.");
                }
                X509Certificate2 PrimaryCertificate = supportingCertificates[0];
                // The first certificate becomes the primary identity and is removed so that it is
                // not passed again among the supporting certificates.
                supportingCertificates.RemoveAt(0);
                return EndpointIdentity.CreateX509CertificateIdentity(PrimaryCertificate, supportingCertificates);
            }
            return null;
        }

        /// <summary>
        /// Looks up the binding section by binding type name and uses the configured binding named
        /// by the endpoint's bindingConfiguration, or the first one when none has that name. An
        /// empty section returns null.
        /// </summary>
        private Binding CreateBinding(string bindingName, string bindingConfiguration, ServiceModelSectionGroup serviceModelSectionGroup)
        {
            // The key is the endpoint's binding attribute, e.g. "basicHttpBinding", which names
            // the binding section to search.
            BindingCollectionElement bindingCollectionElement = serviceModelSectionGroup.Bindings[bindingName];
            if (bindingCollectionElement.ConfiguredBindings.Count > 0)
            {
                IBindingConfigurationElement bindingConfigurationElement = bindingCollectionElement.ConfiguredBindings[0];
                foreach (IBindingConfigurationElement configuredBinding in bindingCollectionElement.ConfiguredBindings)
                {
                    if (configuredBinding.Name == bindingConfiguration)
                    {
                        bindingConfigurationElement = configuredBinding;
                        break;
                    }
                }
                Binding binding = GetBinding(bindingConfigurationElement);
                if ((bindingConfigurationElement != null) && (binding != null))
                {
                    // Copies the configured settings onto the default binding that GetBinding
                    // created.
                    bindingConfigurationElement.ApplyConfiguration(binding);
                }
                return binding;
            }
            return null;
        }

        /// <summary>
        /// Creates a default binding for the element's type. WS2007HttpBindingElement and
        /// WS2007FederationHttpBindingElement derive from the WSHttp and WSFederationHttp elements,
        /// so they are tested first; otherwise the base type test would match them and create the
        /// older binding.
        /// </summary>
        private Binding GetBinding(IBindingConfigurationElement bindingConfigurationElement)
        {
            if (bindingConfigurationElement is System.ServiceModel.Configuration.CustomBindingElement)
            {
                return new System.ServiceModel.Channels.CustomBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.BasicHttpBindingElement)
            {
                return new System.ServiceModel.BasicHttpBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.WS2007HttpBindingElement)
            {
                return new System.ServiceModel.WS2007HttpBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.WSHttpBindingElement)
            {
                return new System.ServiceModel.WSHttpBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.WSDualHttpBindingElement)
            {
                return new System.ServiceModel.WSDualHttpBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.WS2007FederationHttpBindingElement)
            {
                return new System.ServiceModel.WS2007FederationHttpBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.WSFederationHttpBindingElement)
            {
                return new System.ServiceModel.WSFederationHttpBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.NetTcpBindingElement)
            {
                return new System.ServiceModel.NetTcpBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.NetNamedPipeBindingElement)
            {
                return new System.ServiceModel.NetNamedPipeBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.NetMsmqBindingElement)
            {
                return new System.ServiceModel.NetMsmqBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.NetPeerTcpBindingElement)
            {
                return new System.ServiceModel.NetPeerTcpBinding();
            }
            else if (bindingConfigurationElement is System.ServiceModel.Configuration.MsmqIntegrationBindingElement)
            {
                return new System.ServiceModel.MsmqIntegration.MsmqIntegrationBinding();
            }
            // Any other element type gives null, and the endpoint is left without a binding.
            return null;
        }

        /// <summary>
        /// Creates every behavior in the named endpoint behavior section and adds it to the
        /// endpoint. CreateBehavior is not public on BehaviorExtensionElement, so it is invoked
        /// through reflection; null results are skipped, and a non-IEndpointBehavior result fails
        /// the cast.
        /// </summary>
        private void AddBehaviors(string behaviorConfiguration, ServiceEndpoint serviceEndpoint, ServiceModelSectionGroup serviceModelSectionGroup)
        {
            EndpointBehaviorElement endpointBehaviorElement = serviceModelSectionGroup.Behaviors.EndpointBehaviors[behaviorConfiguration];
            foreach (BehaviorExtensionElement behaviorExtensionElement in endpointBehaviorElement)
            {
                object behavior = behaviorExtensionElement.GetType().InvokeMember("CreateBehavior", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod, null, behaviorExtensionElement, null);
                if (behavior != null)
                {
                    serviceEndpoint.Behaviors.Add((IEndpointBehavior)behavior);
                }
            }
        }

        /// <summary>
        /// Left empty so that the base class applies no configuration beyond what CreateDescription
        /// already produced.
        /// </summary>
        protected override void ApplyConfiguration(string configurationName)
        {
        }
    }
}
