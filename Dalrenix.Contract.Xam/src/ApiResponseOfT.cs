/*
 * The generic form of ApiResponse, with Data typed as T; the constructors fill Data with Total,
 * Data alone, or Message alone.
 */
using Newtonsoft.Json;

namespace Dalrenix.Contract.Xam
{
	public class ApiResponse<T>
	{
		public T Data { get; set; }
		public int? Total { get; set; }
		public string Message { get; set; }

		public ApiResponse()
		{

		}
		// For web api response of Data and Total 
		public ApiResponse(T data, int total)
		{
			Data = data;
			Total = total;
		}

		public ApiResponse(string message)
		{
			Message = message;
		}

		public ApiResponse(T data)
		{
			Data = data;
		}
	}
}
