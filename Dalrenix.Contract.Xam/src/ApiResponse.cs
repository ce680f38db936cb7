/*
 * Wraps a web API result as untyped Data with an optional Total count, or as a Message alone; each
 * constructor sets only its own fields.
 */
using Newtonsoft.Json;

namespace Dalrenix.Contract.Xam
{
	public class ApiResponse
	{
		public object Data { get; set; }
		/// <summary>
		/// Nullable, so a response built without a count leaves Total null rather than zero.
		/// </summary>
		public int? Total { get; set; }
		public string Message { get; set; }

		// For web api response of Data and Total 
		public ApiResponse(object data, int total)
		{
			Data = data;
			Total = total;
		}

		public ApiResponse(string message)
		{
			Message = message;
		}

		public ApiResponse(object data)
		{
			Data = data;
		}

		public ApiResponse()
		{

		}
	}
}
