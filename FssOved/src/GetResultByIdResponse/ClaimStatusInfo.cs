/*
 * Builds a claim status record from an XML element by reading its child "status" text as a
 * case-insensitive OkvedStatus name and its "createDate" text as a date, throwing if either child
 * is absent.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Schema;
using CryptoPro.Sharpei;
using CryptoPro.Sharpei.Xml;

namespace FssOved.GetResultByIdResponse
{
    public class ClaimStatusInfo
    {
        public static ClaimStatusInfo Parse(XmlElement xmlElement)
        {
            var result = new ClaimStatusInfo();

            var element = xmlElement.SelectSingleNode("status") as XmlElement;

            if (element == null)
                throw new Exception("Отсутствует элемент 'status'");

            // The enum type comes from the runtime type of the Status field's initial value, and
            // "true" makes name matching ignore case.
            var status = Enum.Parse(result.Status.GetType(), element.InnerText, true);

            if (status == null)
                throw new Exception("Неизвестное значение 'status'");

            result.Status = (OkvedStatus)status;

            element = xmlElement.SelectSingleNode("createDate") as XmlElement;

            if (element == null)
                throw new Exception("Отсутствует элемент 'createDate'");

            // DateTime.Parse reads the text with the current culture's date format.
            result.CreateDate = DateTime.Parse(element.InnerText);

            return result;
        }


        /// <summary>
        /// Starts as SEND, the value Parse uses to obtain the enum type.
        /// </summary>
        public OkvedStatus Status = OkvedStatus.SEND;

        public DateTime CreateDate;
    }
}
