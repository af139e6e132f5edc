/*
 * Carries an HTTP status code and a registry error code alongside the message, with factory
 * methods that pair each standard error code with a status and a default message. TryThrow turns a
 * registry JSON error body into one DockerException, or an AggregateException when there are
 * several errors, each wrapping the exception that caused the call. DockerConnector calls it after
 * a failed request that returned a body.
 */
using System;
using System.Linq;

namespace Privobex.ProGet.Feeds.Docker;

public class DockerException : Exception
{
    public DockerException(int statusCode, string errorCode, string message)
        : base(message)
    {
        this.StatusCode = statusCode;
        this.ErrorCode = errorCode;
    }
    public DockerException(int statusCode, string errorCode, string message, Exception innerException)
        : base(message, innerException)
    {
        this.StatusCode = statusCode;
        this.ErrorCode = errorCode;
    }

    public int StatusCode { get; }

    // https://github.com/opencontainers/distribution-spec/blob/main/spec.md#error-codes
    public string ErrorCode { get; }

    public static DockerException Unknown(string message) => new(500, "UNKNOWN", message);

    /// <summary>
    /// This factory pairs UNAUTHORIZED with status 403, not 401.
    /// </summary>
    public static DockerException Unauthorized(string message = "access to the requested resource is not authorized") => new(403, "UNAUTHORIZED", message);

    public static DockerException DigestInvalid(string message = "provided digest did not match uploaded content") => new(400, "DIGEST_INVALID", message);
    public static DockerException SizeInvalid(string message = "provided length did not match content length") => new(400, "SIZE_INVALID", message);

    public static DockerException NameInvalid(string message = "invalid repository name") => new(400, "NAME_INVALID", message);
    public static DockerException TagInvalid(string message = "manifest tag did not match URI") => new(400, "TAG_INVALID", message);
    public static DockerException NameUnknown(string message = "repository name not known to registry") => new(400, "NAME_UNKNOWN", message);
    public static DockerException ManifestUnknown(string message = "manifest unknown") => new(404, "MANIFEST_UNKNOWN", message);
    public static DockerException ManifestInvalid(string message = "manifest invalid") => new(400, "MANIFEST_INVALID", message);
    public static DockerException ManifestUnverified(string message = "manifest failed signature verification") => new(400, "MANIFEST_UNVERIFIED", message);

    public static DockerException BlobUnknown(string message = "blob unknown to registry") => new(404, "BLOB_UNKNOWN", message);
    public static DockerException BlobUploadUnknown(string message = "blob upload unknown to registry") => new(400, "BLOB_UPLOAD_UNKNOWN", message);
    public static DockerException BlobUploadInvalid(string message = "blob upload invalid") => new(400, "BLOB_UPLOAD_INVALID", message);

    public static DockerException Denied(string message = "requested access to the resource is denied") => new(403, "DENIED", message);

    public static DockerException Unsupported(string message = "the operation is unsupported") => new(405, "UNSUPPORTED", message);
    /// <summary>
    /// This factory reuses the UNSUPPORTED code and status 405, and differs from Unsupported only
    /// in its message.
    /// </summary>
    public static DockerException BlockedDueToNoncompliance(string message = "this image cannot be downloaded because it has noncompliant packages.") => new(405, "UNSUPPORTED", message);

    // documented by OCI spec
    internal static void TryThrow(Exception innerException, int statusCode, string body)
    {
        // An empty errors array returns normally, and so does a body that is not valid JSON,
        // caught below. In both cases the caller goes on to rethrow its own exception.
        try
        {
            var dException = Newtonsoft.Json.JsonConvert.DeserializeObject<DockerExceptionJson>(body);
            if (dException.Errors.Length == 0)
                return;

            // Each error takes the response's status, plus the code and message from the body, and
            // wraps innerException.
            var exceptions = dException.Errors.Select(e => new DockerException(statusCode, e.Code, e.Message, innerException));
            // A single error is thrown on its own so that callers can catch DockerException
            // directly.
            if (dException.Errors.Length == 1)
                throw exceptions.First();

            // Several errors are thrown together so that none of them is lost.
            throw new AggregateException(exceptions);
        }
        catch (Newtonsoft.Json.JsonException)
        {
            // ignore deserialization errors
        }
        catch (Exception ex) when (ex is not DockerException and not AggregateException)
        {
            // Every other failure lands here, so the caller sees innerException; the typed errors
            // thrown just above pass through.
            throw innerException;
        }
    }

    /// <summary>
    /// Maps the body's top-level "errors" array.
    /// </summary>
    private sealed class DockerExceptionJson
    {
        [Newtonsoft.Json.JsonProperty("errors")]
        public ErrorJson[] Errors { get; set; }
    }
    /// <summary>
    /// Maps one entry of "errors"; "detail" is kept as an untyped object.
    /// </summary>
    private sealed class ErrorJson
    {
        [Newtonsoft.Json.JsonProperty("code")]
        public string Code { get; set; }

        [Newtonsoft.Json.JsonProperty("detail")]
        public object Detail { get; set; }
        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }
    }
}
