/// <summary>
/// Represents HTTP request method type the enum defines set of 
/// valid HTTP request type methods
/// </summary>
public enum HttpVerb
{
    /// <summary>
    /// Names equal the HTTP method tokens, so ToString() gives the request method.
    /// </summary>
    GET,
    POST,
    PUT,
    DELETE
}
