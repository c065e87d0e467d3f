/*
 * Message naming a target page, with UseModal false whenever the constructor leaves it out.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class NavigateToMessage
{
    public bool UseModal { get; set; }
    public string Page { get; set; }

    public NavigateToMessage(string page, bool useModal = false)
    {
        Page = page;
        UseModal = useModal;
    }
}
