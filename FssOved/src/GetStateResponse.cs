/*
 * Turns the getStateResponse element of a reply into a request id, a status and a creation date.
 * Parse finds the element at any depth in the NsOkv namespace, then reads its unqualified children
 * requestId, requestStatus and crDate, and throws when any of them is missing.
 */
using System;
using System.Xml;

namespace FssOved
{
	public class GetStateResponse
	{
		public Guid RequestId;
		public RequestStatus RequestStatus;
		public DateTime CrDate;

		public static GetStateResponse Parse(XmlDocument xmlDocument)
		{
			GetStateResponse getStateResponse = new GetStateResponse();

			var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
			nsmgr.AddNamespace("NsOkv", Namespaces.NsOkv);

			var getStateResp = xmlDocument.SelectSingleNode("//NsOkv:getStateResponse", nsmgr) as XmlElement;
			if (getStateResp == null)
			{
				throw new Exception("Отсутствует элемент 'getStateResponse'");
			}

			// The children are looked up without a prefix, so they must be in no namespace.
			var node = getStateResp.SelectSingleNode("requestId");
			if (node == null)
			{
				throw new Exception("Отсутствует элемент 'requestId'");
			}

			getStateResponse.RequestId = Guid.Parse(node.InnerText);

			node = getStateResp.SelectSingleNode("requestStatus");
			if (node == null)
			{
				throw new Exception("Отсутствует элемент 'requestStatus'");
			}

			// The text is matched case-insensitively against RequestStatus member names; unknown
			// text makes Enum.Parse throw.
			object reqStatus = Enum.Parse(getStateResponse.RequestStatus.GetType(), node.InnerText, true);
			if (reqStatus == null)
			{
				throw new Exception("Неизвестное значение 'requestStatus'");
			}
			getStateResponse.RequestStatus = (RequestStatus)reqStatus;

			node = getStateResp.SelectSingleNode("crDate");
			if(node == null)
			{
				throw new Exception("Отсутствует элемент 'crDate'");
			}

			// DateTime.Parse uses the current culture for formats it cannot read unambiguously.
			getStateResponse.CrDate = DateTime.Parse(node.InnerText);

			return getStateResponse;
		}
	}
}
