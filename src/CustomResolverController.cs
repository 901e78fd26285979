namespace Talrenia.TelerikReporting
{
    /// <summary>
    /// Holds ICustomResolverController's per-request state. The container creates it with no token.
    /// </summary>
    public class CustomResolverController : ICustomResolverController
    {
        public CustomResolverController(CancellationToken cancellationToken = default)
        {
            CancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken { get; }
        public string InstanceId { get; set; }
        public bool ParametersOnly { get; set; }
        public Source source { get; set; }
        public ICustomResolver resolver { get; set; }
    }
}
