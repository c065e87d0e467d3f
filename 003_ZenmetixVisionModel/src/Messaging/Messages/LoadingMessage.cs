/*
 * Mutable loading message holding a text, format values and detail strings, none of them null by
 * default. The optional-detail constructor wraps one detail in a new list, while the list
 * constructor keeps the caller's own list.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class LoadingMessage
{
    public string Message { get; set; } = "";
    public List<string> Details { get; set; } = [];
    public string[] FormatValues { get; set; } = [];

    public LoadingMessage()
    {
    }

    public LoadingMessage(string message, string[] formatValues, string? details = null)
    {
        Message = message;
        FormatValues = formatValues;
        if (details != null)
        {
            Details = [details];
        }
    }

    public LoadingMessage(string message, string[] formatValues, List<string> details)
    {
        Message = message;
        FormatValues = formatValues;
        Details = details;
    }
}
