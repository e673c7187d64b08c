using System.Collections.Generic;
using System;

namespace Companion.Launcher.Core;

/// <summary>A failed apply: <c>Errors</c> carries the <c>target: message</c> entry per rejected file.</summary>
public sealed class SettingsValidationException : InvalidOperationException
{
    public IReadOnlyList<string> Errors { get; }

    /// <summary>
    /// The message joins the errors one per line, so an empty list gives an empty message.
    /// </summary>
    public SettingsValidationException(IReadOnlyList<string> errors)
        : base(string.Join(Environment.NewLine, errors))
    {
        Errors = errors;
    }
}
