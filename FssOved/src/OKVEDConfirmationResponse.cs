/*
 * Reads the OKVEDConfirmationResponse element of a reply into a transport id, a status, a creation
 * date and an optional error text. Parse finds the element at any depth in the NsOkv namespace and
 * reads its unqualified children. transportId, requestStatus and crDate are required, and each
 * missing one throws, while ErrorMessage stays null when errorMessage is absent.
 */
using System;
using System.Xml;

namespace FssOved
{
	public class OKVEDConfirmationResponse
	{
		public Guid TransportId;
		public RequestStatus RequestStatus;
		public DateTime CrDate;
		public string ErrorMessage;

		public static OKVEDConfirmationResponse Parse(XmlDocument xmlDocument)
		{
			OKVEDConfirmationResponse okvedConfirmation = new OKVEDConfirmationResponse();

			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);

			nsmgr.AddNamespace("NsOkv", Namespaces.NsOkv);

			var okvedConfirmResp = xmlDocument.SelectSingleNode("//NsOkv:OKVEDConfirmationResponse", nsmgr) as XmlElement;
			if (okvedConfirmResp == null)
			{
				throw new Exception("Отсутствует элемент 'OKVEDConfirmationResponse'");
			}

			var node = okvedConfirmResp.SelectSingleNode("transportId");
			if (node == null)
			{
				throw new Exception("Отсутствует элемент 'transportId'");
			}
			// Guid.Parse throws when the text is not a GUID.
			okvedConfirmation.TransportId = Guid.Parse(node.InnerText);

			node = okvedConfirmResp.SelectSingleNode("requestStatus");
			if (node == null)
			{
				throw new Exception("Отсутствует элемент 'requestStatus'");
			}
			// The status name is matched case-insensitively; an unknown name makes Enum.Parse
			// throw.
			object reqStatus = Enum.Parse(okvedConfirmation.RequestStatus.GetType(), node.InnerText, true);
			if (reqStatus == null)
			{
				throw new Exception("Неизвестное значение 'requestStatus'");
			}
			okvedConfirmation.RequestStatus = (RequestStatus)reqStatus;

			node = okvedConfirmResp.SelectSingleNode("crDate");
			if (node == null)
			{
				throw new Exception("Отсутствует элемент 'crDate'");
			}
			// Parsed with the current culture, so the reading of ambiguous formats follows machine
			// settings.
			okvedConfirmation.CrDate = DateTime.Parse(node.InnerText);

			node = okvedConfirmResp.SelectSingleNode("errorMessage");
			if (node != null)
			{
				okvedConfirmation.ErrorMessage = node.InnerText;
			}

			return okvedConfirmation;
		}
	}
}
