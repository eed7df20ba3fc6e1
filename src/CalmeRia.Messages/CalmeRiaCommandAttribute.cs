/*
 * Attribute that marks command classes with an optional Name and a Recipient; if not set,
 * Recipient is Routed and Name stays null.
 */
namespace CalmeRia.Messages;

public class CalmeRiaCommandAttribute : Attribute
{
    public  CalmeRiaCommandAttribute() {}
    public CalmeRiaCommandAttribute(string name)
    {
        Name = name;
    }

    public string Name {get;set;}

    public MessageRecipient Recipient {get;set;} = MessageRecipient.Routed;
}

public enum MessageRecipient
{
    Local,
    Routed,
    ERPConnector,
    HCMConnector
}
