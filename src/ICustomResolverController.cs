/*
 * Per-request state shared with the resolver: cancellation, instance id, parameters-only flag and
 * Source.
 */
namespace Talrenia.TelerikReporting;

public interface ICustomResolverController
{
    CancellationToken CancellationToken { get; }
    string InstanceId { get; set; }
    bool ParametersOnly { get; set; }
    Source source { get; set; }
    ICustomResolver resolver { get; set; }
}
