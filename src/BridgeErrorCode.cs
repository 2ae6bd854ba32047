/*
 * Defines fixed lowercase snake_case string codes, one per kind of failure, as compile-time
 * constants in a static class.
 */
namespace PelriZo.InSitu
{
    internal static class BridgeErrorCode
    {
        public const string UnknownMethod = "unknown_method";
        /// <summary>
        /// The value is shortened to invalid_args, while every other code spells out its constant's
        /// name.
        /// </summary>
        public const string InvalidArguments = "invalid_args";
        public const string InvalidUrl = "invalid_url";
        public const string NoActiveModel = "no_active_model";
        public const string NoActiveView = "no_active_view";
        public const string CaptureFailed = "capture_failed";
        public const string CaptureTooLarge = "capture_too_large";
        public const string InvalidDataUrl = "invalid_data_url";
        public const string SaveFailed = "save_failed";
        public const string InternalError = "internal_error";
    }
}
