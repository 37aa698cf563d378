/*
 * Holds the stored configuration of a proxy service as a data-contract object. It carries the
 * identity and audit fields overridden from AbstractRepositoryObject, custom properties, a nested
 * ProxyServiceSettings, a ServerNodeConfiguration and tags. The constructor fills every member
 * except ServerNodeConfiguration, which stays null until it is assigned. Equality rests on the
 * Equals(dc) call alone, and the hash is the base hash unchanged.
 */
using System;
using System.Collections.Generic;
using Garvovex.Sense.ExtendedFramework;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
	/// <summary>
	/// Represents a configuration for the proxy service.
	/// </summary>
	[DataContract]
	public class ProxyService : AbstractRepositoryObject, IProxyModelObject
	{
		[InCondensed]
		[DataMember(Name="id")]
		public override Guid ID { get; set; }

		[DataMember(Name="createdDate")]
		public override DateTime CreatedDate { get; set; }

		[DataMember(Name="modifiedDate")]
		public override DateTime ModifiedDate { get; set; }

		[DataMember(Name="modifiedByUserName")]
		public override string ModifiedByUserName { get; set; }

		[DataMember(Name="customProperties")]
		public List<CustomPropertyValue> CustomProperties { get; set; }

		[DataMember(Name="settings")]
        public ProxyServiceSettings Settings { get; set; }

        [DataMember(Name = "serverNodeConfiguration")]
        public ServerNodeConfiguration ServerNodeConfiguration { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public ProxyService()
		{
			// ID starts at the empty Guid, and both audit dates start at
			// DateTimeUtilities.SQLMinValue instead of DateTime's default.
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
			CustomProperties = new List<CustomPropertyValue>();
			Settings = new ProxyServiceSettings();
		    Tags = new List<Tag>();
		}

        public override bool Equals(object obj)
        {
            ProxyService dc = obj as ProxyService;
            // A null or non-ProxyService obj makes the as-cast yield null, so the method returns
            // false without calling Equals(dc).
            if (dc != null && Equals(dc))
                return true;

            return false;
        }

	    public override int GetHashCode()
	    {
	        return base.GetHashCode();
	    }
	}
}
