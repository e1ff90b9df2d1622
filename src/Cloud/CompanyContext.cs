/*
 * Holds the signed-in company's identity and sign-in flag, settable only within this assembly.
 */
namespace BrivaVo.ConnectHub.Core.Cloud;
public class CompanyContext
{
    public string CompanyIdentifier {get; internal set;} = string.Empty;

    public string EmailAddress {get; internal set;} = string.Empty;
    public string CompanyName {get; internal set;} = string.Empty;            

    public bool IsSignin {get; internal set;}
}
