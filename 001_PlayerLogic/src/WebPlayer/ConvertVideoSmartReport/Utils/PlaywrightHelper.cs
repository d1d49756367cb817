/*
 * Drives a Chromium browser through Playwright from plain-language user actions and records what
 * happened. Each public entry point first makes sure a browser is available, either at the
 * configured executable path or by running the Playwright installer. ExecuteUserFileAsync reads
 * one action per line and asks UserActionConverterAgent to turn each one into Playwright commands,
 * using the current page snapshot and screenshot. It runs those commands through BrowserScriptTool
 * and follows any NextAction the agent returns until that line is done. Every productive turn
 * becomes an ExecutionStep; the steps are saved beside the input file as JSON, screenshots and a
 * PDF before the browser session is disposed. PlayExecutionFileAsync replays such a JSON without
 * the agent and writes a _play copy.
 */
using Microsoft.Playwright;
using CyvovelAI.Interfaces;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.IoC;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Agents;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Browser;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Interfaces;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Tools;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Utils;

/// <summary>
/// Holds no per-run browser state: ExecuteUserFileAsync and PlayExecutionFileAsync each create and
/// dispose their own BrowserSession, so the install flag is the only mutable instance field.
/// </summary>
public class PlaywrightHelper : IPlaywrightHelper
{
	private readonly IAiPromptService _aiPromptService;
    private readonly IPlaywrightManagerService _managerService;
	/// <summary>
	/// Set only by ExecuteUserActionAsync, where a true value skips later install checks; the
	/// file-based methods ignore it and check again on every call.
	/// </summary>
	private bool _isPlaywrightIsInstalled;
	private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
	private const string ScreenshotsFolderPath = "screenshots";
	private const string ScreenshotImageExtension = "png";
	private const string OutputFileExtension = ".json";
	private const string ReportFileExtension = ".pdf";
	private const string PlayExecutionFileSuffix = "_play";

	/// <summary>
	/// Used only when writing JSON, where null properties are left out; PlayExecutionFileAsync
	/// reads files with default options.
	/// </summary>
	private static JsonSerializerOptions jsonSerializeOptions = new JsonSerializerOptions
	{
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	public PlaywrightHelper(IAiPromptService aiPromptService, IPlaywrightManagerService managerService)
	{
		_aiPromptService = aiPromptService;
		_managerService = managerService;
	}

	/// <summary>
	/// Ensures Playwright and its Chromium browser are installed.
	/// </summary>
	/// <returns>A tuple containing a boolean indicating success and an error message if failed.</returns>
	public (bool isInstalled, string message) IsPlaywrightIsInstalled()
	{
		// Stays false unless the installer returns exit code 0, so both an exception and a
		// non-zero code report failure with a message.
		bool isInstalled = false;
		string message = string.Empty;

		// A browser program named in the settings is there already: nothing is downloaded.
		if (File.Exists(IocContainer.Resolve<IPlayerSettingsProvider>().GetSettings().BrowserExecutablePath))
		{
			return (true, message);
		}

		try
		{
			logger.Info("Checking if Playwright Chromium browser is installed...");

			// Install browser (and deps)
			string[] installArgs = { "install", "chromium" };
			// Playwright's command-line entry point runs in-process with "install chromium", and
			// its return value is the exit code; anything it throws is caught below.
			int exitCode = Program.Main(installArgs);

			if (exitCode == 0)
			{
				isInstalled = true;
				logger.Info("Playwright Chromium browser successfully installed.");
			}
			else
			{
				message = "Failed to install Playwright Chromium browser";
				logger.Error($"{message} - exit code: {exitCode}");
			}
		}
		catch (Exception installEx)
		{
			message = "Error installing Playwright Chromium browser";
			logger.Error(installEx, message);
		}

		return (isInstalled, message);
	}

	/// <summary>
	/// Executes a single user action through the Playwright manager service.
	/// </summary>
	public Task<UserActionResult> ExecuteUserActionAsync(
		string userAction,
		string instructionUid,
		int timeoutSeconds,
		CancellationToken token,
		UserActionCredentials? credentials = null)
	{
		// Only a successful check is cached, so a failed install is tried again on the next call
		// instead of being remembered.
		if (!_isPlaywrightIsInstalled)
		{
			(_isPlaywrightIsInstalled, var message) = IsPlaywrightIsInstalled();
			if (!_isPlaywrightIsInstalled)
			{
				return Task.FromResult(UserActionResult.Failed(message));
			}
		}

		// Once a browser is available, the single action is handled entirely by the manager
		// service; no session, screenshot or record is created here.
		return _managerService.ExecuteUserActionAsync(userAction, instructionUid, timeoutSeconds, token, credentials);
	}

	/// <summary>
	/// Executes a file on Playwright.
	/// </summary>
	/// <param name="filePath"></param>
	/// <param name="timeoutSeconds"></param>
	/// <param name="token"></param>
	/// <returns></returns>
	public async Task<(bool, string)> ExecuteUserFileAsync(string filePath, int timeoutSeconds, CancellationToken token)
	{
		(bool isPlaywrightInstalled, string message) = IsPlaywrightIsInstalled();
		if (!isPlaywrightInstalled)
		{
			return (false, message);
		}

		// Filled across all turns and read in the finally block, so steps recorded before a
		// failure or exception are still saved.
		var recordedSteps = new List<ExecutionStep>();
		BrowserSession? session = null;

		try
		{
			// Dedicated session for this run.
			session = await BrowserSession.CreateAsync();
			BrowserScriptTool browserScriptTool = new(session);
			UserActionConverterAgent agent = new(_aiPromptService);

			// Every line becomes one queued action, in file order, blank lines included.
			string[] lines = await File.ReadAllLinesAsync(filePath, token);
			if (lines != null && lines.Length > 0)
			{
				List<string> userActions = new(lines);
				// Runs before the loop so the first agent call has a page snapshot to read.
				await browserScriptTool.GetSnapshotAsync();
				List<PlaywrightCommand> executedHistory = new();
				string originalUserAction = string.Empty;

				// A continuation is an action the agent returned as NextAction for the same
				// original line; it keeps executedHistory, originalUserAction and the turn count
				// instead of resetting them.
				bool isNextActionContinuation = false;
				int aiTurnsForCurrentAction = 0;
				const int MaxAiTurnsPerUserAction = 10;

				// Works as a queue: actions are taken from the front, and continuations are pushed
				// back onto the front so they run before the next file line.
				while (userActions.Count > 0)
				{
					string userAction = userActions[0];
					userActions.RemoveAt(0);	

					if (!isNextActionContinuation)
					{
						executedHistory.Clear();
						originalUserAction = userAction;
						aiTurnsForCurrentAction = 0;
					}

					// The count covers a line and all its continuations: turns 1 to 10 run, and an
					// eleventh aborts the whole file.
					aiTurnsForCurrentAction++;
					if (aiTurnsForCurrentAction > MaxAiTurnsPerUserAction)
					{
						string loopMessage = $"Exceeded {MaxAiTurnsPerUserAction} AI turns on user action '{originalUserAction}' without completing it — aborting to avoid an unbounded loop.";
						logger.Error(loopMessage);
						return (false, loopMessage);
					}

					logger.Info("Processing user input: " + userAction);

					// The agent receives the current fragment, the original line and the commands
					// already run for that line, together with the snapshot and screenshot
					// BrowserScriptTool holds now.
					UserActionToPlaywrightCommands response = await agent.RunAsync(
						userAction,
						browserScriptTool.Snapshot,
						originalUserAction,
						executedHistory,
						token,
						screenshot: browserScriptTool.Screenshot,
						timeoutSeconds: timeoutSeconds);

					logger.Info($"AI Response:{Environment.NewLine}{response}{Environment.NewLine}");

					// An agent error ends the run; steps already recorded are still saved by the
					// finally block.
					if (!string.IsNullOrEmpty(response.ErrorMessage))
					{
						logger.Error("Error received in AI response: " + response.ErrorMessage);
						return (false, response.ErrorMessage);
					}

					// ExecuteClickAwareAsync may rewrite response.Commands and response.NextAction
					// to what actually ran and what was deferred, so both are read only after this
					// call.
					var (isSuccessful, executionMessage, preClickScreenshot) = await ExecuteClickAwareAsync(browserScriptTool, session, response, token);
					if (!isSuccessful)
					{
						return (false, executionMessage);
					}

					// Collect productive commands executed this turn (skip snapshots).
					var productiveCommandsThisTurn = response.Commands?
						.Where(c => !string.Equals(c.Command?.Trim(), "snapshot", StringComparison.OrdinalIgnoreCase))
						.ToList() ?? new List<PlaywrightCommand>();
					// Snapshot commands are filtered out (trimmed, case-insensitive), so they do
					// not count as progress for the loop guard and do not appear in the saved
					// steps or in the history sent to the agent.
					executedHistory.AddRange(productiveCommandsThisTurn);

					// A turn that only took snapshots leaves no step, so step numbers in the saved
					// files count productive turns only.
					if (productiveCommandsThisTurn.Count > 0)
					{
						// Pre-click website state, captured by ExecuteClickAwareAsync for clicks;
						// fall back to a post-execute screenshot otherwise.
						byte[]? prePostScreenshot = preClickScreenshot ?? await TryCaptureScreenshotAsync(session);

						// Continuation turns record their own UserAction but share
						// OriginalUserAction, which becomes the heading in the PDF.
						recordedSteps.Add(new ExecutionStep
						{
							UserAction = userAction,
							OriginalUserAction = originalUserAction,
							Commands = productiveCommandsThisTurn,
							ScreenshotBytes = prePostScreenshot,
						});
					}
						
					if (!string.IsNullOrEmpty(response.NextAction))
					{
						// Guard: AI returning the exact same action with nothing productive executed
						// would loop forever.
						bool becauseOfProductiveCommands = productiveCommandsThisTurn.Count > 0;
						bool nextActionIsSameAsCurrent = string.Equals(response.NextAction.Trim(), userAction.Trim(), StringComparison.OrdinalIgnoreCase);
						if (nextActionIsSameAsCurrent && !becauseOfProductiveCommands)
						{
							string loopMessage = $"AI returned next_action identical to the current user action without executing any productive command — aborting to avoid infinite loop. Action: '{userAction}'";
							logger.Error(loopMessage);
							return (false, loopMessage);
						}

						// Inserted at the front so the continuation runs next; for example, queue
						// [B, C] with NextAction A2 becomes [A2, B, C].
						userActions.Insert(0, response.NextAction);
						isNextActionContinuation = true;						
					}
					else
					{
						// An empty NextAction marks the line as done, so the next item taken from
						// the queue starts fresh with an empty history.
						isNextActionContinuation = false;
					}

					logger.Info("Remaining user actions:" + Environment.NewLine + string.Join(Environment.NewLine, userActions));
				}
				// Reached only when the queue empties with no error; the finally block still runs
				// before the result reaches the caller.
				return (true, string.Empty);
			}
			else
			{
				logger.Error("File " + filePath + " is empty");
				return (false, "File is empty");
			}
		}
		catch (Exception innerEx)
		{
			// The exception detail goes only to the log; the caller gets a fixed message.
			logger.Error(innerEx, "File execution failed");
			return (false, "File execution failed");
		}
		finally
		{
			// Persist the JSON execution record + one screenshot per step + a single
			// multi-page PDF report, next to the input file. Must run before tearing
			// the browser down — the PDF is rendered with the live browser context.
			if (recordedSteps.Count > 0)
			{
				try
				{
					// If CreateAsync threw, session is null, but then no steps exist and this
					// block is skipped.
					await SaveExecutionArtifactsAsync(filePath, recordedSteps, session, token);
				}
				catch (Exception artifactsEx)
				{
					logger.Error(artifactsEx, "Failed to save execution artifacts (JSON/PDF).");
				}
			}

			if (session != null)
				await session.DisposeAsync();
		}
	}

	/// <summary>
	/// Replays the commands stored in a previously generated execution JSON (produced by
	/// <see cref="ExecuteUserFileAsync"/>) against a fresh browser, without the
	/// user-action AI agent round trips — lets you re-run a recorded flow deterministically.
	/// </summary>
	/// <param name="jsonFilePath">Path to an *.json produced by ExecuteUserFileAsync.</param>
	/// <param name="token">Cancellation token.</param>
	/// <returns>True when every replayed step succeeds.</returns>
	public async Task<(bool, string)> PlayExecutionFileAsync(string jsonFilePath, CancellationToken token)
	{
		(bool isPlaywrightInstalled, string message) = IsPlaywrightIsInstalled();
		if (!isPlaywrightInstalled)
		{
			return (false, message);
		}

		if (!File.Exists(jsonFilePath))
		{
			string missingMessage = $"Play input file not found: {jsonFilePath}";
			logger.Error(missingMessage);
			return (false, missingMessage);
		}

		ExecutionRecord? record;
		try
		{
			string json = await File.ReadAllTextAsync(jsonFilePath, token);
			// Reads with default options, not jsonSerializeOptions; a file holding just null
			// yields a null record, which the check below rejects.
			record = JsonSerializer.Deserialize<ExecutionRecord>(json);
		}
		catch (Exception deserializeEx)
		{
			logger.Error(deserializeEx, "Failed to read or parse play file: " + jsonFilePath);
			return (false, "Failed to read or parse play file");
		}

		// Returning here also guarantees record is non-null in the later finally block, which is
		// why record! is used there.
		if (record?.Steps == null || record.Steps.Count == 0)
		{
			logger.Error($"Play file {jsonFilePath} contains no steps");
			return (false, "Play file contains no steps");
		}

		try
		{
			// A fresh session for each replay; the inner finally disposes it whether steps
			// succeed, fail or throw, and a failure in CreateAsync itself lands in the outer
			// catch.
			var session = await BrowserSession.CreateAsync();
			try
			{
				BrowserScriptTool browserScriptTool = new(session);

				for (int i = 0; i < record.Steps.Count; i++)
				{
					// Cancellation throws between steps; the outer catch turns it into a failed
					// result, and the _play file is still written.
					token.ThrowIfCancellationRequested();
					var step = record.Steps[i];
					if (step.Commands == null || step.Commands.Count == 0)
					{
						logger.Info($"Skipping step {i + 1} — no commands to execute.");
						continue;
					}

					logger.Info($"Replaying step {i + 1}/{record.Steps.Count}: {step.UserAction}");
					// Each step's commands run as one batch through BrowserScriptTool directly:
					// there is no agent, no click screenshot split and no NextAction handling.
					// Step numbers in messages are 1-based positions in the file.
					var (isSuccessful, executionMessage) = await browserScriptTool.ExecuteAsync(
						new UserActionToPlaywrightCommands { Commands = [.. step.Commands] },
						token);
					if (!isSuccessful)
					{
						var failure = $"Step {i + 1} ('{step.UserAction}') failed: {executionMessage}";
						logger.Error(failure);
						return (false, failure);
					}
				}

				return (true, string.Empty);
			}
			finally
			{
				await session.DisposeAsync();
			}
		}
		catch (Exception ex)
		{
			logger.Error(ex, "Play execution failed");
			return (false, "Play execution failed");
		}
		finally
		{
			// Write the replayed record next to the input as the play file.
			// Skipped on unreadable/empty input.
			try
			{
				// For example, flow.json is written back as flow_play.json in the same folder,
				// whether or not the replay succeeded.
				await SaveExecutionFileAsync(jsonFilePath, record!, isPlayFile: true, token: token);
			}
			catch (Exception saveEx)
			{
				logger.Error(saveEx, "Failed to save play execution file");
			}
		}
	}

	/// <summary>
	/// Executes a parsed command batch with a pre-action screenshot taken only when the batch
	/// contains a click — capturing the website's state BEFORE its effect fires. Batches that
	/// contain no click at all skip this path entirely: the caller's post-execute screenshot
	/// captures the state instead.
	/// </summary>
	private static async Task<(bool isSuccessful, string executionMessage, byte[]? preClickScreenshot)> ExecuteClickAwareAsync(
		BrowserScriptTool browserScriptTool,
		BrowserSession session,
		UserActionToPlaywrightCommands response,
		CancellationToken token)
	{
		// Only the first "click" (trimmed, case-insensitive) decides the split; later clicks run
		// in the suffix without their own screenshot.
		PlaywrightCommand[] planned = response.Commands ?? Array.Empty<PlaywrightCommand>();
		int firstClickIndex = Array.FindIndex(
			planned,
			c => string.Equals(c.Command?.Trim(), "click", StringComparison.OrdinalIgnoreCase));

		if (firstClickIndex < 0)
		{
			// No click in this batch — the caller takes its post-execute screenshot.
			var (okNoClick, msgNoClick) = await browserScriptTool.ExecuteAsync(response, token);
			return (okNoClick, msgNoClick, null);
		}

		if (firstClickIndex == 0)
		{
			// Click is the first command — the pre-state IS before-the-click.
			byte[]? preClickShot = await TryCaptureScreenshotAsync(session);
			var (okTerminal, msgTerminal) = await browserScriptTool.ExecuteAsync(response, token);
			return (okTerminal, msgTerminal, preClickShot);
		}

		// Mixed batch: run everything before the first click, snap the pre-click state, then run
		// the click plus any trailing commands.
		var prefixInput = new UserActionToPlaywrightCommands
		{
			Commands = planned.Take(firstClickIndex).ToArray(),
			NextAction = string.Empty,
		};
		// For example, planned [fill, fill, click, wait] gives firstClickIndex 2, so [fill, fill]
		// runs here and [click, wait] runs below after the screenshot. NextAction is cleared on
		// the prefix input, so any value read back after this call comes from the execution
		// itself.
		var (okPrefix, msgPrefix) = await browserScriptTool.ExecuteAsync(prefixInput, token);
		if (!okPrefix)
		{
			return (false, msgPrefix, null);
		}

		// prefixInput.Commands and NextAction are read back after ExecuteAsync, so whatever that
		// call leaves in them is taken as the commands that ran and as an action it deferred.
		PlaywrightCommand[] prefixExecuted = prefixInput.Commands ?? Array.Empty<PlaywrightCommand>();

		if (!string.IsNullOrEmpty(prefixInput.NextAction))
		{
			// A prefix command deferred the rest of the batch. Promote it into response.NextAction
			// so the outer loop processes it on its next iteration, instead of running the click now.
			response.Commands = prefixExecuted;
			response.NextAction = prefixInput.NextAction;
			// The click suffix and the original response.NextAction are dropped here; this
			// screenshot shows the page after the prefix.
			var shotAfterDefer = await TryCaptureScreenshotAsync(session);
			return (true, string.Empty, shotAfterDefer);
		}

		// Taken only after the prefix succeeded, so it shows the page just before the first click.
		byte[]? preClickBytes = await TryCaptureScreenshotAsync(session);

		var suffixInput = new UserActionToPlaywrightCommands
		{
			Commands = planned.Skip(firstClickIndex).ToArray(),
			NextAction = response.NextAction,
		};
		var (okSuffix, msgSuffix) = await browserScriptTool.ExecuteAsync(suffixInput, token);
		if (!okSuffix)
		{
			// The screenshot is returned on failure too, but the caller stops on a failed result
			// without recording it.
			return (false, msgSuffix, preClickBytes);
		}

		PlaywrightCommand[] suffixExecuted = suffixInput.Commands ?? Array.Empty<PlaywrightCommand>();
		// The caller records exactly this merged list, so the saved step holds what the two
		// batches report as run.
		response.Commands = prefixExecuted.Concat(suffixExecuted).ToArray();
		response.NextAction = suffixInput.NextAction;
		return (true, string.Empty, preClickBytes);
	}

	private static async Task<byte[]?> TryCaptureScreenshotAsync(BrowserSession session)
	{
		try
		{
			// Captures the viewport only, as PNG; any failure is logged and turned into null, so a
			// missing image never stops the run.
			return await session.Page.ScreenshotAsync(new PageScreenshotOptions
			{
				FullPage = false,
				Type = ScreenshotType.Png,
			});
		}
		catch (Exception screenshotEx)
		{
			logger.Warn(screenshotEx, "Failed to capture step screenshot — step will be recorded without an image.");
			return null;
		}
	}

	private static async Task SaveExecutionArtifactsAsync(
		string filePath,
		List<ExecutionStep> steps,
		BrowserSession? session,
		CancellationToken token)
	{
		// For example, input runs/login.txt gives runs/login.json, runs/login.pdf and a
		// runs/screenshots folder; inputs in the same folder share that screenshots folder and its
		// StepN names.
		string directory = Path.GetDirectoryName(filePath) ?? string.Empty;
		string fileNameWithoutExt	= Path.GetFileNameWithoutExtension(filePath);

		string pdfPath = Path.Combine(directory, fileNameWithoutExt + ReportFileExtension);
		string screenshotsDir = Path.Combine(directory, ScreenshotsFolderPath);

		var record = new ExecutionRecord
		{
			SourceFile = Path.GetFileName(filePath),
			Steps = steps,
		};

		// JSON is written first, then images, then the PDF, so an exception in a later stage still
		// leaves the earlier files; the caller logs it.
		await SaveExecutionFileAsync(filePath, record, isPlayFile: false, token:token);
		await SaveStepScreenshotsAsync(screenshotsDir, steps, token);

		// The PDF needs a live browser context, so it is skipped when no session exists.
		if (session != null)
		{
			await SaveExecutionPdfAsync(pdfPath, steps, session);
			logger.Info($"Saved execution report file: {pdfPath}");
		}
	}

	private static async Task SaveExecutionFileAsync(
		string inputFilePath,
		ExecutionRecord record,
		bool isPlayFile,
		CancellationToken token)
	{
		string directory = Path.GetDirectoryName(inputFilePath) ?? string.Empty;
		string fileNameWithoutExt = Path.GetFileNameWithoutExtension(inputFilePath);

		// For example, input login.json with isPlayFile true becomes login_play.json, while a
		// recorded run from login.txt writes login.json.
		string suffix = isPlayFile ? PlayExecutionFileSuffix : string.Empty;	
		string jsonPath = Path.Combine(directory, fileNameWithoutExt + suffix + OutputFileExtension);
		string json = JsonSerializer.Serialize(record, jsonSerializeOptions);

		// Overwrites any existing file at that path.
		await File.WriteAllTextAsync(jsonPath, json, token);
		logger.Info($"Saved execution output file: {jsonPath}");
	}

	private static async Task SaveStepScreenshotsAsync(
		string screenshotsDir,
		List<ExecutionStep> steps,
		CancellationToken token)
	{
		// Creates the folder when needed and does nothing if it already exists.
		Directory.CreateDirectory(screenshotsDir);

		for (int i = 0; i < steps.Count; i++)
		{
			byte[]? bytes = steps[i].ScreenshotBytes;
			if (bytes == null || bytes.Length == 0)
			{
				continue;
			}

			// Files are numbered by position in steps, starting at 1, so a step without an image
			// leaves a gap: Step1.png and Step3.png appear when step 2 has none.
			string screenshotFilePath = Path.Combine(screenshotsDir, $"Step{i + 1}.{ScreenshotImageExtension}");
			await File.WriteAllBytesAsync(screenshotFilePath, bytes, token);
		}

		logger.Info($"Saved step screenshots to {screenshotsDir}");
	}

	private static async Task SaveExecutionPdfAsync(
		string pdfPath,
		List<ExecutionStep> steps,
		BrowserSession session)
	{
		string html = BuildExecutionHtml(steps);

		// Renders on a separate page in the session's context, so the page under test is left as
		// it was.
		var pdfPage = await session.Context.NewPageAsync();
		try
		{
			await pdfPage.SetContentAsync(html, new PageSetContentOptions
			{
				WaitUntil = WaitUntilState.Load,
			});

			await pdfPage.EmulateMediaAsync(new PageEmulateMediaOptions
			{
				Media = Media.Print,
			});

			// A4 pages with 20px margins, with background colors kept in the output.
			await pdfPage.PdfAsync(new PagePdfOptions
			{
				Path = pdfPath,
				Format = "A4",
				PrintBackground = true,
				Margin = new Margin { Top = "20px", Bottom = "20px", Left = "20px", Right = "20px" },
			});
		}
		finally
		{
			// Close errors are swallowed so they cannot hide an exception from the PDF steps or
			// fail the artifact save.
			try { await pdfPage.CloseAsync(); } catch { }
		}
	}

	/// <summary>
	/// Builds a self-contained HTML document — one page-break-separated section per
	/// step, each base64-embedding that step's screenshot — for PdfAsync to print.
	/// </summary>
	private static string BuildExecutionHtml(List<ExecutionStep> steps)
	{
		var html = new StringBuilder();
		html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>");
		html.Append("body{font-family:Arial,Helvetica,sans-serif;margin:0;padding:0;color:#222;}");
		html.Append(".step{page-break-after:always;padding:24px;box-sizing:border-box;}");
		// The last step gets no forced break, so the PDF does not end with a blank page.
		html.Append(".step:last-child{page-break-after:auto;}");
		html.Append("h2{margin:0 0 16px 0;color:#1a4480;}");
		html.Append(".screenshot{max-width:100%;max-height:780px;border:1px solid #ccc;display:block;}");
		html.Append(".no-screenshot{font-style:italic;color:#888;}");
		html.Append("</style></head><body>");

		foreach (var step in steps)
		{
			html.Append("<div class=\"step\">");
			// Continuation turns share OriginalUserAction, so several pages can carry the same
			// heading; the text is HTML-encoded so characters such as < print as text.
			html.Append($"<h3>User action: {WebUtility.HtmlEncode(step.OriginalUserAction)}</h3>");

			byte[]? screenshot = step.ScreenshotBytes;
			if (screenshot != null && screenshot.Length > 0)
			{
				// Embedded as a data URI, so the HTML needs no files on disk; the PNG type matches
				// how TryCaptureScreenshotAsync captures images.
				string base64 = Convert.ToBase64String(step.ScreenshotBytes!);
				html.Append($"<img class=\"screenshot\" src=\"data:image/png;base64,{base64}\"/>");
			}
			else
			{
				html.Append("<div class=\"no-screenshot\">Screenshot unavailable for this step.</div>");
			}
			html.Append("</div>");
		}

		html.Append("</body></html>");
		return html.ToString();
	}
}
