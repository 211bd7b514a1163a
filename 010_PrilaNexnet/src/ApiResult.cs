/*
 * Generic wrappers for a server reply: ApiResult pairs a typed Result with a status code, messages
 * and model-state entries, and ListItems holds a list of items with an optional more-available
 * flag.
 */
using System.Collections.Generic;
using System.Net;
namespace PrilaNex.net
{
	internal class ApiResult<T>
	{
		string _Message;

		public HttpStatusCode StatusCode { get; set; }
		public string InternalMessage { get; set; }
		public string Message
		{
			// Falls back to InternalMessage whenever no message was set, including after null is
			// assigned.
			get => _Message ?? InternalMessage;  set => _Message = value;
		}

		/// <summary>
		/// <para>在对API发起请求后，服务器不仅会返回请求的数据，还会返回一些状态信息</para>
		/// <para>通过这个状态信息，开发者可以得到对于本次请求的处理情况，而不是想当然地认为 所有请求都会得到正常的处理</para> 
		/// </summary>
		public Dictionary<string, string> ModelState { get; set; }
		public T Result { get; set; }
	}

	internal class ListItems<T>
	{
		public List<T> Items { get; set; }
		public bool? HasMore { get; set; }
	}
}
