/*
 * Holds the fixed replies handed to the model when an owner command cannot run or is refused; each
 * one states that nothing was done, changed or reviewed.
 */
namespace Jalmera.Services.Kira;

/// <summary>Fixed answers of the owner commands, given to the model as they stand.</summary>
public static class KiraText
{
    public const string ReopenOwnerMode = "Owner mode is closed in Jalmera: the owner must enter the owner password again (Mi cuenta → Entrar como propietario). Nothing was done.";
    public const string NoOpenCase = "No case of this workshop that KIRA already has is open in Jalmera: open the case and let it sync first. Nothing was done.";
    public const string NoRemoteProposal = "No pending proposal that KIRA already has matches those words. Nothing was reviewed.";
    public const string CannotPerformConfirmation = "Jalmera cannot carry out that confirmation. Nothing was done.";
    public const string DeniedPanelReadOnly = "KIRA refused it here: this session may only read. Nothing was changed.";
    /// <summary>
    /// Unlike the others, this reply also tells the model not to retry on its own, so a failed
    /// confirmation is reported rather than repeated.
    /// </summary>
    public const string ConfirmFailed = "KIRA did not confirm it: nothing was changed. Say so plainly; do not try again on your own.";
}
