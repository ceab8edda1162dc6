/*
 * Defines the exception for failures while providing a file's content; it carries a string Code
 * alongside the message for callers to branch on.
 */
using System;

namespace Eltanix {
    /// <summary>Fehler beim Bereitstellen einer Datei, mit maschinenlesbarem Code.</summary>
    public sealed class HydrateException : Exception {
        public string Code { get; }
        public HydrateException(string code, string message, Exception inner = null) : base(message, inner) { Code = code; }
    }
}
