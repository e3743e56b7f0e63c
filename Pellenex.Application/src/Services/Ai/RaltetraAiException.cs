/*
 * Exception carrying a string code and an integer Http value.
 */
namespace Pellenex.Application.Services.Ai;

public sealed class RaltetraAiException(string code, string message, int http) : Exception(message)
{
    public string Code { get; } = code;
    public int Http { get; } = http;
}
