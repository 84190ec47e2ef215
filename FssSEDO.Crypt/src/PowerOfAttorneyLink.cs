/*
 * Maps the powerOfAttorneyLink element, whose uuid carries the mchdId passed to Signature.Sign.
 */
using System.Xml.Serialization;

namespace FssSEDO.Crypt
{
    [XmlRoot(ElementName = "powerOfAttorneyLink", Namespace = "urn:ru:fss:integration:types:mchd:v01")]
    public class PowerOfAttorneyLink
    {
        [XmlElement(ElementName = "uuid", Namespace = "urn:ru:fss:integration:types:mchd:v01")]
        public string Uuid { get; set; }
    }
}
