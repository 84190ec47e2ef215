/*
 * Maps the authorities block for XmlSerializer: a list of authority entries, each pairing a
 * referenceId with a power-of-attorney link that carries a uuid. Signature.Sign builds one entry
 * when it is given an mchdId.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FssSEDO.Crypt
{
    [XmlRoot(ElementName = "authorities", Namespace = "urn:ru:fss:integration:types:signature:v01")]
    public class Authorities
    {
        [XmlElement(ElementName = "authority", Namespace = "urn:ru:fss:integration:types:signature:v01")] 
        public List<Authority> Authority { get; set; }
    }

    [XmlRoot(ElementName = "authorities", Namespace = "urn:ru:fss:integration:types:signature:v01")]
    public class Authority
    {
        [XmlElement(ElementName = "referenceId", Namespace = "urn:ru:fss:integration:types:signature:v01")]
        public string ReferenceId { get; set; }
        /// <summary>
        /// Serialized in the mchd namespace, unlike its parent element.
        /// </summary>
        [XmlElement(ElementName = "powerOfAttorneyLink", Namespace = "urn:ru:fss:integration:types:mchd:v01")]
        public PowerOfAttorneyLink PowerOfAttorneyLink { get; set; }
    }
}
