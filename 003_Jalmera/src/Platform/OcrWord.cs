using System.Windows;

namespace Jalmera.Platform;

/// <summary>
/// One word read by WindowsOcr: its text, its box in the pixels of the image read, and the number
/// of the OCR line it belongs to (words of one line share it).
/// </summary>
public sealed record OcrWord(string Text, Rect Box, int Line);
