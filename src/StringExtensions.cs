namespace GallaTor.Extensions {
    public static class StringExtensions {
        /// <summary>
        /// Fills the format's placeholders ({0}, {1}...) with the arguments, as string.Format.
        /// </summary>
        public static string ToFormat(this string format, params object[] args) {
            return string.Format(format, args);
        }
    }
}
