/*
 * Runs the assistant's local environment checks as an ordered series of awaited steps. Each step
 * is registered through AddStep with localized title and description text, then run by
 * RunStepAsync, or by RunCheckStepAsync when a check is paired with an auto-install handler. One
 * helper builds a command from resource strings and runs it with a credential payload; another
 * reports whether a host answers a ping.
 */
using System;
using System.Threading.Tasks;

namespace DataSourceExplorer
{
    public sealed partial class LabSetupAssistantViewModel : ViewModelBase
    {
        /// <summary>
        /// The command text is aJE, then commandArgument, then aJF. Distribution, password and
        /// domain go only into the BuildCredentialPayload payload, not into the command text.
        /// </summary>
        private static async Task<ProcessResult> RunCredentialedCommandAsync(string commandArgument, string distribution, string password, string domain, int timeoutMs)
        {
            return await RunCommandAsync(Localization.ResourceStrings.aJE() + commandArgument + Localization.ResourceStrings.aJF(), BuildCredentialPayload(distribution, password, domain), timeoutMs);
        }

        /// <summary>
        /// This checks ICMP reachability rather than opening a TCP connection: a Success reply
        /// within the timeout, 800 ms by default, gives true.
        /// </summary>
        private async Task<bool> IsPortAvailableAsync(string host, int timeoutMs = 800)
        {
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                var reply = await ping.SendPingAsync(host, timeoutMs);
                return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
            }
            catch
            {
                // Any exception from creating or sending the ping, such as an unresolvable host,
                // becomes false instead of propagating.
                return false;
            }
        }

        /// <summary>
        /// Each step is awaited before the next is added, so steps appear and run strictly in this
        /// order.
        /// </summary>
        private async Task RunLocalChecksAsync()
        {
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJf()), Localize(Localization.ResourceStrings.aJG())), ResolveStatusText, false, false);
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJg()), Localize(Localization.ResourceStrings.aJH())), ValidateRamAsync, false, false);
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJh()), Localize(Localization.ResourceStrings.aJI())), ValidateDiskAsync, false, false);
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJi()), Localize(Localization.ResourceStrings.aJJ())), ValidateOsAsync, false, false);
            // Unlike the title and description, the resource-string tuple is passed without
            // Localize.
            await RunCheckStepAsync(Localize(Localization.ResourceStrings.aJj()), Localize(Localization.ResourceStrings.aJK()), CheckToolInstalled, AutoInstallWslIfMissing, (Localization.ResourceStrings.aJk(), Localization.ResourceStrings.aJL()), Localize(Localization.ResourceStrings.aJl()), false);
            await RunCheckStepAsync(Localize(Localization.ResourceStrings.aJM()), Localize(Localization.ResourceStrings.aJm()), CheckRuntimeAvailable, AutoInstallDockerDesktopIfMissing, (Localization.ResourceStrings.aJN(), Localization.ResourceStrings.aJn()), Localize(Localization.ResourceStrings.aJO()), false);
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJo()), Localize(Localization.ResourceStrings.aJP())), ReadVersionFromTool, false, false);
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJp()), Localize(Localization.ResourceStrings.aJQ())), ReadToolOutput, false, false);
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJq()), Localize(Localization.ResourceStrings.aJR())), RunInstallStep, false, false);
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJr()), Localize(Localization.ResourceStrings.aJS())), FindFirstMatchingLine, false, false);
            // This step and the next two pass true as the final argument; every other step passes
            // false.
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJs()), Localize(Localization.ResourceStrings.aJT())), FindInstalledFolder, false, true);
            await RunCheckStepAsync(Localize(Localization.ResourceStrings.aJt()), Localize(Localization.ResourceStrings.aJU()), CheckRequiredComponent, AutoInstallCosmosEmulatorIfMissing, (Localization.ResourceStrings.aJN(), Localization.ResourceStrings.aJu()), Localize(Localization.ResourceStrings.aJV()), true);
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJv()), Localize(Localization.ResourceStrings.aJW())), ProbeLocalService, false, true);
            await RunStepAsync(AddStep(Localize(Localization.ResourceStrings.aJw()), Localize(Localization.ResourceStrings.aJX())), CheckConfigFiles, false, false);
        }
    }
}
