// Stand-in for Windows Identity Foundation 3.5 (WS-Federation metadata): describes a relying party and writes the
// description as SAML 2.0 / WS-Federation metadata XML.
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Xml;
using Microsoft.IdentityModel.Protocols.WSIdentity;

namespace Microsoft.IdentityModel.Protocols.WSIdentity
{
	public class DisplayClaim
	{
		public DisplayClaim(string claimType)
		{
			ClaimType = claimType;
		}

		public string ClaimType { get; private set; }
		public bool Optional { get; set; }
	}
}

namespace Microsoft.IdentityModel.Protocols.WSFederation.Metadata
{
	public enum KeyType
	{
		Unspecified,
		Signing,
		Encryption
	}

	public class EntityId
	{
		public EntityId(string id)
		{
			Id = id;
		}

		public string Id { get; private set; }
	}

	public class KeyDescriptor
	{
		public KeyDescriptor(SecurityKeyIdentifier keyInfo)
		{
			KeyInfo = keyInfo;
		}

		public SecurityKeyIdentifier KeyInfo { get; private set; }
		public KeyType Use { get; set; }
	}

	public class ApplicationServiceDescriptor
	{
		public ApplicationServiceDescriptor()
		{
			ClaimTypesRequested = new Collection<DisplayClaim>();
			Keys = new Collection<KeyDescriptor>();
			ProtocolsSupported = new Collection<Uri>();
			PassiveRequestorEndpoints = new Collection<EndpointAddress>();
			TargetScopes = new Collection<EndpointAddress>();
		}

		public Collection<DisplayClaim> ClaimTypesRequested { get; private set; }
		public Collection<KeyDescriptor> Keys { get; private set; }
		public Collection<Uri> ProtocolsSupported { get; private set; }
		public Collection<EndpointAddress> PassiveRequestorEndpoints { get; private set; }
		public Collection<EndpointAddress> TargetScopes { get; private set; }
	}

	public class EntityDescriptor
	{
		public EntityDescriptor()
		{
			RoleDescriptors = new Collection<ApplicationServiceDescriptor>();
		}

		public EntityId EntityId { get; set; }
		public Collection<ApplicationServiceDescriptor> RoleDescriptors { get; private set; }
	}

	public class MetadataSerializer
	{
		const string Md = "urn:oasis:names:tc:SAML:2.0:metadata";
		const string Fed = "http://docs.oasis-open.org/wsfed/federation/200706";
		const string Auth = "http://docs.oasis-open.org/wsfed/authorization/200706";
		const string Wsa = "http://www.w3.org/2005/08/addressing";
		const string Ds = "http://www.w3.org/2000/09/xmldsig#";
		const string Xsi = "http://www.w3.org/2001/XMLSchema-instance";

		/// <summary>Writes the entity as UTF-8 XML, unsigned; each role is a fed:ApplicationServiceType role descriptor.</summary>
		public void WriteMetadata(Stream stream, EntityDescriptor entity)
		{
			using (var w = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
			{
				w.WriteStartElement("EntityDescriptor", Md);
				w.WriteAttributeString("entityID", entity.EntityId.Id);
				foreach (var role in entity.RoleDescriptors)
				{
					w.WriteStartElement("RoleDescriptor", Md);
					w.WriteAttributeString("xmlns", "fed", null, Fed);
					w.WriteAttributeString("xmlns", "xsi", null, Xsi);
					w.WriteAttributeString("type", Xsi, "fed:ApplicationServiceType");
					w.WriteAttributeString("protocolSupportEnumeration", string.Join(" ", role.ProtocolsSupported));
					foreach (var key in role.Keys)
					{
						w.WriteStartElement("KeyDescriptor", Md);
						if (key.Use != KeyType.Unspecified)
							w.WriteAttributeString("use", key.Use == KeyType.Encryption ? "encryption" : "signing");
						w.WriteStartElement("KeyInfo", Ds);
						foreach (var clause in key.KeyInfo)
						{
							// Only raw X.509 certificate clauses are written here, and any other
							// clause is silently left out of KeyInfo. WIF's serializer instead
							// writes each clause through its SecurityTokenSerializer.
							var raw = clause as X509RawDataKeyIdentifierClause;
							if (raw != null)
							{
								w.WriteStartElement("X509Data", Ds);
								w.WriteElementString("X509Certificate", Ds, Convert.ToBase64String(raw.GetX509RawData()));
								w.WriteEndElement();
							}
						}
						w.WriteEndElement();
						w.WriteEndElement();
					}
					if (role.ClaimTypesRequested.Count > 0)
					{
						w.WriteStartElement("ClaimTypesRequested", Fed);
						foreach (var claim in role.ClaimTypesRequested)
						{
							w.WriteStartElement("auth", "ClaimType", Auth);
							w.WriteAttributeString("Uri", claim.ClaimType);
							w.WriteAttributeString("Optional", claim.Optional ? "true" : "false");
							w.WriteEndElement();
						}
						w.WriteEndElement();
					}
					if (role.TargetScopes.Count > 0)
					{
						w.WriteStartElement("TargetScopes", Fed);
						foreach (var scope in role.TargetScopes)
							WriteEndpointReference(w, scope);
						w.WriteEndElement();
					}
					foreach (var endpoint in role.PassiveRequestorEndpoints)
					{
						w.WriteStartElement("PassiveRequestorEndpoint", Fed);
						WriteEndpointReference(w, endpoint);
						w.WriteEndElement();
					}
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}
		}

		static void WriteEndpointReference(XmlWriter w, EndpointAddress address)
		{
			w.WriteStartElement("wsa", "EndpointReference", Wsa);
			w.WriteElementString("Address", Wsa, address.Uri.AbsoluteUri);
			w.WriteEndElement();
		}
	}
}
