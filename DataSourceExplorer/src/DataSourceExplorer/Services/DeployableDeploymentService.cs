/*
 * Sends the packages that DeployableGenerator built to the targets switched on in the options.
 * Targets run one after another: a Windows folder copy, a Linux host through ssh and scp, AWS ECR
 * and ECS, and Azure ACR with a container app. Every external tool runs through
 * DeployableGenerator.RunAsync, which throws when the tool exits with a non-zero code. Each target
 * is wrapped so that its failure becomes a message and the later targets still run. The AWS and
 * Azure targets write a Dockerfile into the chosen Linux package folder before they build from it.
 */
using System.IO;
using System.Text.Json;

namespace DataSourceExplorer.Services;

/// <summary>
/// Success is false when at least one target failed, and Messages holds one line per target in the
/// order the targets ran.
/// </summary>
public sealed class DeployableDeploymentResult
{
    public bool Success { get; init; }
    public IReadOnlyList<string> Messages { get; init; } = [];
}

/// <summary>
/// Sends a generated set where the options say: copies the Windows packages to a path, copies the
/// Linux package to a host with ssh/scp, pushes a container image to AWS ECR (the repository made
/// when missing, docker logged in with aws ecr get-login-password) and runs it on ECS (docker, aws),
/// or builds it in Azure ACR and runs it as a container app (az). Each target that fails is reported
/// and the others still run.
/// </summary>
public static class DeployableDeploymentService
{
    /// <summary>
    /// The result and the options are read only, and log receives every message plus the output of
    /// every tool that runs.
    /// </summary>
    public static async Task<DeployableDeploymentResult> DeployAsync(
        DeployableGenerationResult result,
        DeployableDeploymentOptions options,
        Action<string>? log,
        CancellationToken cancellationToken = default)
    {
        var messages = new List<string>();
        var success = true;
        // Report collects the messages for the result and also passes them to the caller's log as
        // they happen.
        void Report(string message) { messages.Add(message); log?.Invoke(message); }
        // Any exception except cancellation is turned into a failure message and the next target
        // still runs. Cancellation passes through, so it ends the whole deployment and no result
        // is returned.
        async Task Target(string name, Func<Task> deploy)
        {
            try
            {
                await deploy();
                Report(name + ": deployed.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                success = false;
                Report(name + ": " + ex.Message);
            }
        }

        // When deployment is off, the result is success and no artifact is checked.
        if (!options.Enabled)
            return new DeployableDeploymentResult { Success = true, Messages = ["Deployment is off."] };

        // Package folders are named after their runtime identifier, so a folder name starting with
        // "win" marks a Windows package, for example packages/win-x64.
        var windows = result.Artifacts.Where(a => Path.GetFileName(a.OutputPath).StartsWith("win", StringComparison.OrdinalIgnoreCase)).ToList();
        // The Linux package is the one whose folder name exactly matches PreferredLinuxRid, and
        // otherwise the first folder starting with "linux". The ssh, AWS and Azure targets all
        // share this single package.
        var linux = result.Artifacts.FirstOrDefault(a => string.Equals(Path.GetFileName(a.OutputPath), options.PreferredLinuxRid, StringComparison.OrdinalIgnoreCase))
                    ?? result.Artifacts.FirstOrDefault(a => Path.GetFileName(a.OutputPath).StartsWith("linux", StringComparison.OrdinalIgnoreCase));
        // The tag is the set's folder name in lower case with underscores turned into hyphens, so
        // Deployables_yyyyMMdd_HHmmss becomes deployables-yyyymmdd-hhmmss.
        var tag = Path.GetFileName(result.RootPath).ToLowerInvariant().Replace('_', '-');

        if (options.DeployWindows)
            await Target("Windows path", () =>
            {
                // Throwing inside the target makes Target record the failure. Nothing is copied
                // when no Windows package was built.
                if (windows.Count == 0) throw new InvalidOperationException("no Windows package was generated.");
                foreach (var artifact in windows)
                    CopyFolder(artifact.OutputPath, Path.Combine(options.WindowsPath, Path.GetFileName(result.RootPath), Path.GetFileName(artifact.OutputPath)));
                return Task.CompletedTask;
            });

        if (options.DeployLinux)
            await Target("Linux host " + options.LinuxHost, async () =>
            {
                if (linux is null) throw new InvalidOperationException("no Linux package was generated.");
                // Without a user name, ssh falls back to its own default login for the host.
                var login = string.IsNullOrWhiteSpace(options.LinuxUser) ? options.LinuxHost : options.LinuxUser + "@" + options.LinuxHost;
                var identity = string.IsNullOrWhiteSpace(options.LinuxIdentityFile) ? Array.Empty<string>() : ["-i", options.LinuxIdentityFile];
                var remote = options.LinuxPath.TrimEnd('/') + "/" + Path.GetFileName(result.RootPath);
                // Each single quote in the remote path becomes '\'' so the remote shell receives
                // mkdir -p with the whole path as one argument. Note that ssh takes the port as -p
                // while scp takes it as -P.
                await DeployableGenerator.RunAsync("ssh", [.. identity, "-p", options.LinuxPort.ToString(), login, "mkdir -p '" + remote.Replace("'", "'\\''") + "'"], log, cancellationToken);
                // scp -r copies the rid folder itself into the remote set folder, so the files end
                // up in remote/<rid>/.
                await DeployableGenerator.RunAsync("scp", [.. identity, "-P", options.LinuxPort.ToString(), "-r", linux.OutputPath, login + ":" + remote + "/"], log, cancellationToken);
            });

        if (options.DeployAws)
            await Target("AWS ECS cluster " + options.AwsEcsCluster, async () =>
            {
                if (linux is null) throw new InvalidOperationException("no Linux package was generated.");
                // The Dockerfile goes into the package folder, because docker build uses that
                // folder as its context.
                WriteDockerfile(linux.OutputPath);
                var registry = $"{options.AwsAccountId}.dkr.ecr.{options.AwsRegion}.amazonaws.com";
                var image = $"{registry}/{options.AwsEcrRepository}:{tag}";
                // describe-repositories exits non-zero when the repository is missing, and
                // RunAsync then throws InvalidOperationException. Any other failure of that call,
                // such as missing credentials, also leads to the create-repository attempt.
                try { await DeployableGenerator.RunAsync("aws", ["ecr", "describe-repositories", "--region", options.AwsRegion, "--repository-names", options.AwsEcrRepository], log, cancellationToken); }
                catch (InvalidOperationException) { await DeployableGenerator.RunAsync("aws", ["ecr", "create-repository", "--region", options.AwsRegion, "--repository-name", options.AwsEcrRepository], log, cancellationToken); }
                // Log is null here, so the password is not written to the log. It is passed to
                // docker login through standard input.
                var password = await DeployableGenerator.RunAsync("aws", ["ecr", "get-login-password", "--region", options.AwsRegion], null, cancellationToken);
                await DeployableGenerator.RunAsync("docker", ["login", "--username", "AWS", "--password-stdin", registry], log, cancellationToken, password.Trim());
                await DeployableGenerator.RunAsync("docker", ["build", "-t", image, linux.OutputPath], log, cancellationToken);
                await DeployableGenerator.RunAsync("docker", ["push", image], log, cancellationToken);
                // The container definition is a JSON array with one container named "extractor"
                // that runs the pushed image.
                var container = JsonSerializer.Serialize(new[] { new { name = "extractor", image, essential = true } });
                // The task definition's family reuses the repository name and is fixed at Fargate
                // with 256 CPU units and 512 MiB of memory. The task role is added only when one
                // is set.
                await DeployableGenerator.RunAsync("aws", ["ecs", "register-task-definition", "--region", options.AwsRegion, "--family", options.AwsEcrRepository,
                    "--requires-compatibilities", "FARGATE", "--network-mode", "awsvpc", "--cpu", "256", "--memory", "512",
                    "--execution-role-arn", options.AwsExecutionRoleArn, .. (string.IsNullOrWhiteSpace(options.AwsTaskRoleArn) ? Array.Empty<string>() : ["--task-role-arn", options.AwsTaskRoleArn]),
                    "--container-definitions", container], log, cancellationToken);
                // Doubled braces in the interpolated string produce literal braces. The subnets
                // and security groups are inserted exactly as they appear in the options.
                await DeployableGenerator.RunAsync("aws", ["ecs", "run-task", "--region", options.AwsRegion, "--cluster", options.AwsEcsCluster, "--launch-type", "FARGATE",
                    "--task-definition", options.AwsEcrRepository,
                    "--network-configuration", $"awsvpcConfiguration={{subnets=[{options.AwsSubnets}],securityGroups=[{options.AwsSecurityGroups}],assignPublicIp=ENABLED}}"], log, cancellationToken);
            });

        if (options.DeployAzure)
            await Target("Azure container app " + options.AzureApp, async () =>
            {
                if (linux is null) throw new InvalidOperationException("no Linux package was generated.");
                WriteDockerfile(linux.OutputPath);
                // The image repository name is always dse-extractor, and only the tag changes from
                // one set to the next.
                var image = "dse-extractor:" + tag;
                // az acr build builds the image inside the registry from the package folder, so
                // docker is not needed on this machine for Azure.
                await DeployableGenerator.RunAsync("az", ["acr", "build", "--registry", options.AzureAcrName, "--image", image, linux.OutputPath], log, cancellationToken);
                // The image and the registry server are both addressed through the registry's
                // azurecr.io host. The location is passed only when it is set.
                await DeployableGenerator.RunAsync("az", ["containerapp", "create", "--name", options.AzureApp, "--resource-group", options.AzureResourceGroup,
                    "--environment", options.AzureEnvironment, "--image", options.AzureAcrName + ".azurecr.io/" + image,
                    "--registry-server", options.AzureAcrName + ".azurecr.io", .. (string.IsNullOrWhiteSpace(options.AzureLocation) ? Array.Empty<string>() : ["--location", options.AzureLocation])], log, cancellationToken);
            });

        // Success stays true only when no target recorded a failure. Targets that are switched off
        // count as success.
        return new DeployableDeploymentResult { Success = success, Messages = messages };
    }

    /// <summary>
    /// Copies every file under source to the same relative path under destination and overwrites
    /// existing files. Empty subfolders are not recreated, because only files are enumerated.
    /// </summary>
    private static void CopyFolder(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>The container image runs the framework-dependent Linux package on the .NET runtime image.</summary>
    private static void WriteDockerfile(string packageFolder) =>
        File.WriteAllText(Path.Combine(packageFolder, "Dockerfile"),
            "FROM mcr.microsoft.com/dotnet/runtime:10.0\nWORKDIR /app\nCOPY . .\nENTRYPOINT [\"dotnet\", \"Extractor.dll\"]\n");
}
