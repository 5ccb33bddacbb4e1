namespace OrtoolsMcpServer.Licensing;

/// <summary>
/// Keygen settings, read from the environment. Nothing is built in: the account, product, policy
/// and token come from the deployment, and the API host can be pointed elsewhere with
/// KEYGEN_API_URL.
/// </summary>
public class KeygenConfig
{
    public const string DefaultApiBaseUrl = "https://api.keygen.sh";

    public string ApiBaseUrl { get; set; } = Read("KEYGEN_API_URL") ?? DefaultApiBaseUrl;
    public string AccountSlug { get; set; } = Read("KEYGEN_ACCOUNT") ?? string.Empty;
    public string ProductId { get; set; } = Read("KEYGEN_PRODUCT_ID") ?? string.Empty;
    public string PolicyId { get; set; } = Read("KEYGEN_POLICY_ID") ?? string.Empty;
    public string? ProductToken { get; set; } = Read("KEYGEN_PRODUCT_TOKEN");

    /// <summary>Base of every account endpoint: {ApiBaseUrl}/v1/accounts/{AccountSlug}/</summary>
    public string AccountUrl => $"{ApiBaseUrl.TrimEnd('/')}/v1/accounts/{AccountSlug}/";

    private static string? Read(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
