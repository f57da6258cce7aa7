/*
 * Defines the exceptions raised for KuCoin API calls and decides which failed writes count as
 * ambiguous. KucoinApiException keeps an optional HTTP status, provider code and response body,
 * while KucoinAmbiguousResponseException always carries a status.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Kucoin;

internal sealed class KucoinApiException : Exception
{
	public KucoinApiException(
		string message,
		HttpStatusCode? statusCode = null,
		string providerCode = null,
		string responseBody = null,
		Exception innerException = null)
		: base(message, innerException)
	{
		StatusCode = statusCode;
		ProviderCode = providerCode;
		ResponseBody = responseBody;
	}

	public HttpStatusCode? StatusCode { get; }
	public string ProviderCode { get; }
	public string ResponseBody { get; }
}

internal sealed class KucoinAmbiguousResponseException : Exception
{
	public KucoinAmbiguousResponseException(string message, HttpStatusCode statusCode, Exception innerException = null)
		: base(message, innerException)
	{
		StatusCode = statusCode;
	}

	public HttpStatusCode StatusCode { get; }
}

internal static class KucoinOrderOutcomeClassifier
{
	/// <summary>
	/// Transport errors, cancellations, ambiguous-response errors and API errors with status 408,
	/// 429 or any 5xx count as ambiguous. Example: 503 is ambiguous; 400, or an API error without a
	/// status, is not.
	/// </summary>
	public static bool IsAmbiguousWriteFailure(Exception exception)
		=> exception is HttpRequestException or TaskCanceledException or KucoinAmbiguousResponseException ||
			(exception is KucoinApiException apiException
				&& apiException.StatusCode is HttpStatusCode status
				&& ((int)status is 408 or 429 || (int)status >= 500));
}
