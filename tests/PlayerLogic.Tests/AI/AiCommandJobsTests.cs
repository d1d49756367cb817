using AiServiceStandIn;
using Cyvovel.Infra.Data.Enums;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using Microsoft.Extensions.DependencyInjection;
using PlayerLogic.Interfaces;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Agents;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Utils;
using PlayScript;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using Xunit;

namespace PlayerLogic.Tests.AI;

/// <summary>
/// The AI commands played through PlayScript's composition and the real AI client against the AI service
/// stand-in, whose address a settings file of the test gives; then the rules the AI parts rest on.
/// </summary>
public class AiCommandJobsTests
{
    private static async Task<InstructionExecutePluginResult> Play(string commandType, string query, string file = null)
    {
        await using var server = await AiServer.StartAsync(0);
        var settings = Path.GetTempFileName();
        await File.WriteAllTextAsync(settings, $"{{\"AiServiceUrl\": \"{server.Url}\"}}");
        await using var services = Composition.Build(settings);
        var variables = new List<PlayableScriptVariable> { new() { Name = "Query", Value = query }, new() { Name = "ParamName", Value = "Found" } };
        if (file != null)
        {
            variables.Add(new() { Name = "FilePath", Value = Path.Combine(AppContext.BaseDirectory, "AI", "Data", file) });
        }
        var instruction = new PlayableScriptCommandInstruction { CommandType = commandType, Variables = variables };
        var result = (await services.GetRequiredService<IInstructionPlayer>().Play(instruction, CancellationToken.None)).ExecutionResult;
        File.Delete(settings);
        return result;
    }

    [Theory]
    [InlineData("6 times 7 plus 1", InstructionRunStatus.OK, "43", ErrorCodes.NoError)]
    [InlineData("a friendly greeting", InstructionRunStatus.Error, null, ErrorCodes.NoElementFoundByAI)]
    public async Task CreateValueGivesTheValueTheQueryDescribes(string query, InstructionRunStatus status, string value, ErrorCodes errorCode)
    {
        var result = await Play("CreateAIValueCommand", query);
        Assert.Equal((status, value, errorCode), (result.Status, result.ActualValue, result.ErrorCode));
    }

    [Theory]
    [InlineData("42 is greater than 40", InstructionRunStatus.Passed, ErrorCodes.NoError)]
    [InlineData("the sky is blue", InstructionRunStatus.Error, ErrorCodes.NoElementFoundByAI)]
    public async Task ValidateExpressionPassesAStatementThatHolds(string query, InstructionRunStatus status, ErrorCodes errorCode)
    {
        var result = await Play("ValidateExpressionAICommand", query);
        Assert.Equal((status, errorCode), (result.Status, result.ErrorCode));
    }

    [Theory]
    [InlineData("the invoice number", "invoice.txt", InstructionRunStatus.Passed, "INV-1001", ErrorCodes.NoError)]
    [InlineData("the order number", "receipt.png", InstructionRunStatus.Passed, "ORD-7731", ErrorCodes.NoError)]
    [InlineData("the customer name", "invoice.txt", InstructionRunStatus.Error, null, ErrorCodes.CaptureValueFromFileAiExecutionError)]
    public async Task CaptureValueFromFilePutsTheFoundValueIntoItsVariable(string query, string file, InstructionRunStatus status, string value, ErrorCodes errorCode)
    {
        var result = await Play("CaptureValueFromFileAICommand", query, file);
        Assert.Equal((status, value, errorCode), (result.Status, result.CyvovelVariables?["Found"], result.ErrorCode));
    }

    [Theory]
    [InlineData("The total is 42.5", "invoice.txt", InstructionRunStatus.Passed, ErrorCodes.NoError)]
    [InlineData("The amount due is greater than 200", "receipt.png", InstructionRunStatus.Failed, ErrorCodes.CommandValidateExpressionEvaluatedAsFalse)]
    [InlineData("The amount due is 118.40", "blank.png", InstructionRunStatus.Error, ErrorCodes.NoElementFoundByAI)]
    public async Task ValidateValueFromFilePassesWhatTheFileSupports(string query, string file, InstructionRunStatus status, ErrorCodes errorCode)
    {
        var result = await Play("ValidateValueFromFileAICommand", query, file);
        Assert.Equal((status, errorCode), (result.Status, result.ErrorCode));
    }

    [Theory]
    [InlineData("{\"commands\":[{\"command\":\"click\"}]}", "click", "")]
    [InlineData("Here:\n```json\n{\"commands\":[{\"command\":\"fill\"}]}\n```", "fill", "")]
    [InlineData("Plan {\"commands\":[{\"command\":\"press\",\"arguments\":[\"}\"]}]} done", "press", "")]
    [InlineData("{\"commands\":[{\"command\":\"click\"}", null, "Failed to deserialize AI response")]
    public async Task TheAnswerOfThePlannerIsReadFromItsJsonObject(string answer, string command, string errorMessage)
    {
        var result = await new UserActionConverterAgent(new AnsweringPromptService(answer)).RunAsync("Click Save", "snapshot");
        Assert.Equal((command, errorMessage), (result.Commands.FirstOrDefault()?.Command, result.ErrorMessage));
    }

    [Theory]
    [InlineData("Type \"s3cret\" in the password field", null, "Type \"{{CYVOVEL_PASSWORD}}\" in the password field", "s3cret", false)]
    [InlineData("Enter password: 's3cret'", null, "Enter password: '{{CYVOVEL_PASSWORD}}'", "s3cret", false)]
    [InlineData("Type in the password field \"s3cret\"", null, "Type in the password field \"{{CYVOVEL_PASSWORD}}\"", "s3cret", false)]
    [InlineData("Type \"it's\" in the password field", null, "Type \"{{CYVOVEL_PASSWORD}}\" in the password field", "it's", false)]
    [InlineData("Enter \"****\" in the password field", "known", "Enter \"{{CYVOVEL_PASSWORD}}\" in the password field", "known", false)]
    [InlineData("Enter the password", "known", "Enter the password\nUse the exact value '{{CYVOVEL_PASSWORD}}' for the password field.", "known", false)]
    [InlineData("Enter the password", "", "Enter the password", null, true)]
    [InlineData("Enter the password known", "known", "Enter the password {{CYVOVEL_PASSWORD}}\nUse the exact value '{{CYVOVEL_PASSWORD}}' for the password field.", "known", false)]
    [InlineData("Click \"s3cret\"", "known", "Click \"s3cret\"", null, false)]
    public void APasswordIsMaskedInTheActionSentToTheAi(string action, string knownPassword, string masked, string password, bool needsPassword)
    {
        var result = SensitiveValueMasker.Mask(action, knownPassword);
        Assert.Equal((masked, password, needsPassword), (result.MaskedAction.ReplaceLineEndings("\n"), result.Password, result.NeedsPassword));
    }

    [Theory]
    [InlineData("Enter \"demo\" in the UserName field", true, false)]
    [InlineData("Email is \"o'brien@example.org\"", true, false)]
    [InlineData("Log in as \"admin\"", true, false)]
    [InlineData("Enter the user name", false, true)]
    [InlineData("Log in with your email", false, true)]
    [InlineData("Click \"Save\"", false, false)]
    public void AUserNameIsFoundOrMissedInTheAction(string action, bool hasUserName, bool needsUserName)
    {
        Assert.Equal((hasUserName, needsUserName), (UserNameDetector.HasUserName(action), UserNameDetector.NeedsUserName(action)));
    }

    [Theory]
    [InlineData("msg", "Took <number> ms", "starts_with({msg}, 'Took ')", "ends_with({msg}, ' ms')")]
    [InlineData("{msg}", "Saved", "{msg} = 'Saved'")]
    [InlineData("msg", "<text> of <number>", "contains({msg}, ' of ')")]
    [InlineData("msg", "It's <text>", "starts_with({msg}, 'It\\'s ')")]
    [InlineData(" ", "Saved")]
    public void AMessageFormatBecomesExpressionsOnItsParameter(string parameter, string format, params string[] expressions)
    {
        Assert.Equal(expressions, MessageFormatExpression.Build(parameter, format));
    }

    private sealed class AnsweringPromptService(string answer) : IAiPromptService
    {
        public Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, List<AiMessageContent> contents, string featureName = null,
            CancellationToken token = default, List<string> tags = null, int timeoutMilliseconds = 0) => Task.FromResult(new AiResponse("1") { Response = answer });

        public Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, string text, string featureName, CancellationToken token,
            List<string> tags = null, int timeoutMilliseconds = 0) => AskWithPromptAsync(requestType, []);

        public Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, List<AiMessageContent> contents, int maxTokens, string aiType,
            string model, double? temperature, string additionalData, CancellationToken cancellationToken, List<string> tags) => AskWithPromptAsync(requestType, contents);
    }
}
