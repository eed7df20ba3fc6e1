/*
 * Same fields and Local recipient as GetEmployees, declared as a separate command type.
 */
namespace CalmeRia.Messages.Employees;

[CalmeRiaCommandAttribute(Recipient = MessageRecipient.Local)]
public class GetEmployees2 : CalmeRiaCommand
{
    public DateTime? ValidAt { get; set; }
    public int? Count { get; set; }
    public int? Top { get; set; }
    public string? Language { get; set; } //lang Code
}
