/*
 * Company code record with code and name, plus two ERPConnector commands: one that asks for a
 * single Code and one that has no filter fields.
 */
namespace CalmeRia.Messages.OrgModels;

public class CompanyCodeData
{
    public string? Code { get; set; }
    public string? Name { get; set; }
}

[CalmeRiaCommandAttribute(Recipient = MessageRecipient.ERPConnector)]
public class GetCompanyCodeCommand : CalmeRiaCommand
{
    public string? Code { get; set; }
}

[CalmeRiaCommandAttribute(Recipient = MessageRecipient.ERPConnector)]
public class GetCompanyCodesCommand : CalmeRiaCommand
{
}
