/*
 * Employee query for the Local recipient, with an optional validity date, Count, Top and language
 * code.
 */
namespace CalmeRia.Messages.Employees;

[CalmeRiaCommandAttribute(Recipient = MessageRecipient.Local)]
public class GetEmployees : CalmeRiaCommand
{
    public DateTime? ValidAt { get; set; }
    public int? Count { get; set; }
    public int? Top { get; set; }
    public string? Language { get; set; } //lang Code
}
