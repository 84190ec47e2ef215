/*
 * Reads a getResultById reply into the request id and the claim status entries. It takes the first
 * okv:getResultByIdResponse anywhere in the document, then that element's requestId and
 * processingResult children. These children are matched with no prefix, so they match only in no
 * namespace, and a missing one throws. Every claimStatusInfo child of processingResult goes
 * through ClaimStatusInfo.Parse, and a reply with none gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace FssOved.GetResultByIdResponse
{
	/// <summary>
	/// Fields parsed from a getResultByIdResponse element anywhere in the document.
	/// </summary>
	public class GetResultByIdResponse
	{
		public Guid RequestId;
		public ProcessingResult ProcessingResult = new ProcessingResult();

		public static GetResultByIdResponse Parse(XmlDocument xmlDocument)
		{
			var getResultByIdResponse = new GetResultByIdResponse();

			var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
			nsmgr.AddNamespace("NsOkv", Namespaces.NsOkv);

			var response = xmlDocument.SelectSingleNode("//NsOkv:getResultByIdResponse", nsmgr) as XmlElement;
			if (response == null)
			{
				throw new Exception("Отсутствует элемент 'getResultByIdResponse'");
			}

			var node = response.SelectSingleNode("requestId");
			if (node == null)
			{
				throw new Exception("Отсутствует элемент 'requestId'");
			}

			// Text that is not a Guid throws FormatException rather than one of the message
			// exceptions here.
			getResultByIdResponse.RequestId = Guid.Parse(node.InnerText);

			node = response.SelectSingleNode("processingResult");
			if (node == null)
			{
				throw new Exception("Отсутствует элемент 'processingResult'");
			}

			// Claim entries keep their order, so the last one is the latest.
			foreach (XmlElement claimStatusInfo in node.SelectNodes("claimStatusInfo"))
			{
				getResultByIdResponse.ProcessingResult.ListClaimStatusInfo.Add(ClaimStatusInfo.Parse(claimStatusInfo));
			}

			return getResultByIdResponse;
		}
	}

	public class ProcessingResult
	{
		public List<ClaimStatusInfo> ListClaimStatusInfo = new List<ClaimStatusInfo>();
	}
}
