/*
 * Outcome of a license operation: whether it succeeded, a message for the user, and the license it
 * produced, if any.
 */
namespace Solletro.Licensing
{
    public sealed class LicenseOperationResult
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }

        public LicenseInfo LicenseInfo { get; set; }
    }
}
