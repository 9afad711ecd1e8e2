namespace GaldeLio.Core.Kube;

/// <summary>An HTTP response captured from the Kubernetes API.</summary>
public sealed record KubeResponse(int Status, string Body, string ContentType)
{
  /// <summary>Whether the response carries a 2xx status.</summary>
  public bool Ok => Status is >= 200 and < 300;
}
