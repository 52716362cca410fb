/*
 * Declares immutable request records that carry inputs for printing, printer diagnostics, image
 * composition and payment-terminal actions; most optional members default to null.
 */
using System.Collections.Generic;
using System.Text.Json;
using Quabetro.Hardware.Services;

/// <summary>
/// Copies defaults to 1, and each nullable setting stays null when omitted.
/// </summary>
internal sealed record PrintRequest(
    string ImagePath, int Copies = 1, string? Printer = null, string? Paper = null,
    string? Layout = null, PrintAlignment? Alignment = null, PrintColor? Color = null);

internal sealed record PrintTestRequest(
    string? Printer = null, PrintAlignment? Alignment = null, PrintColor? Color = null);

internal sealed record PrinterDiagnoseRequest(
    string? Printer = null, IReadOnlyList<PrintMediaRequest>? Media = null);

internal sealed record PrintMediaRequest(string Paper, string Layout);

/// <summary>
/// Template is typed as object, so any value or shape can be passed.
/// </summary>
internal sealed record ComposeRequest(
    string OutPath, object? Template = null, IReadOnlyList<string>? RawPaths = null,
    bool? Watermark = null);

/// <summary>
/// The amount is a whole number of cents, so 1250 stands for 12.50.
/// </summary>
internal sealed record TerminalChargeRequest(int AmountCents, string Reference);
internal sealed record TerminalCompleteRequest(bool Delivered);
internal sealed record TerminalSimulateRequest(string Outcome);
