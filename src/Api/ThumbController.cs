using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Controller.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace JellyThumb.Api;

/// <summary>
/// AllowAnonymous for the script; frames only for a signed-in user who may see the item.
/// Path validated against Jellyfin's own library before ffmpeg ever touches it.
/// </summary>
[ApiController]
[Route("JellyThumb")]
[AllowAnonymous]
public class ThumbController : ControllerBase
{
    private readonly ILibraryManager _library;
    private readonly IMediaEncoder _encoder;
    private readonly IAuthorizationContext _auth;
    private readonly ILogger<ThumbController> _log;

    public ThumbController(ILibraryManager library, IMediaEncoder encoder,
                           IAuthorizationContext auth, ILogger<ThumbController> log)
    {
        _library = library;
        _encoder = encoder;
        _auth = auth;
        _log = log;
    }

    /// <summary>Serves jellythumb.js — no API key needed.</summary>
    [HttpGet("jellythumb.js")]
    public IActionResult GetScript()
    {
        var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("JellyThumb.web.jellythumb.js");
        // The resource name is the root namespace plus the folder path of the embedded file.
        // Renaming either returns 404.
        if (stream == null) return NotFound();
        return File(stream, "application/javascript");
    }

    /// <summary>
    /// Returns a 320px wide thumbnail for the video identified by item ID.
    /// <paramref name="pos"/> is the timestamp in whole seconds (snapped to 10s bins).
    /// The browser image tag signs in with the ApiKey query parameter, as it sends no auth headers.
    /// </summary>
    [HttpGet("frame")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetFrame([FromQuery] string id, [FromQuery] int pos = 0,
                                               CancellationToken cancellationToken = default)
    {
        // Parsing first limits id to GUID characters, so the raw string used in the cache file
        // name carries no path separators.
        if (string.IsNullOrWhiteSpace(id) || !Guid.TryParse(id, out var guid))
            return BadRequest("Invalid id");

        // Snap to 10s bins — every hover position in the same 10s window shares one frame
        pos = (int)(Math.Round(pos / 10.0) * 10);
        // Math.Round sends halves to even: 15 gives 20, 25 gives 20, 4 gives 0. Negative input can
        // round below zero, for example -7 gives -10, so it is clamped.
        if (pos < 0) pos = 0;

        var cacheFile = Path.Combine(Plugin.ThumbnailCache, $"{id}_{pos}.jpg");

        // The class allows anonymous access, so this check is the only gate on frames.
        var auth = await _auth.GetAuthorizationInfo(Request).ConfigureAwait(false);
        if (!auth.IsAuthenticated) return Unauthorized();
        // Resolve video path from Jellyfin's own library, as this user may see it — never trust client path
        var item = _library.GetItemById<BaseItem>(guid, auth.UserId);
        // This runs before the cache lookup, so a cached frame is still served only to a user who
        // may see the item.
        if (item == null) return NotFound();

        if (!System.IO.File.Exists(cacheFile))
        {
            if (string.IsNullOrEmpty(item.Path) || !System.IO.File.Exists(item.Path))
                return NotFound();

            if (!await ExtractFrameAsync(item.Path, pos, cacheFile, cancellationToken).ConfigureAwait(false))
                return NotFound();
        }

        // Binned positions keep frame URLs repeatable, so clients reuse a frame for an hour.
        Response.Headers["Cache-Control"] = "public, max-age=3600";
        return PhysicalFile(cacheFile, "image/jpeg");
    }

    private async Task<bool> ExtractFrameAsync(string input, int pos, string output,
                                                CancellationToken ct)
    {
        var ffmpeg = _encoder.EncoderPath ?? "ffmpeg";
        // Each call writes its own temporary file and then moves it into place. Concurrent
        // requests for one frame therefore never see a half-written JPEG.
        var tmp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Either this 30 s limit or an aborted request cancels the token. That kills ffmpeg
            // and ends in the OperationCanceledException catch.
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            // -ss before -i seeks the input. -f image2 is needed because the .tmp extension names
            // no output format. scale=320:-2 keeps the aspect ratio with an even height.
            using var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    ArgumentList =
                    {
                        "-ss", pos.ToString(), "-i", input, "-frames:v", "1",
                        "-vf", "scale=320:-2", "-q:v", "4", "-f", "image2", "-y", tmp
                    },
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            proc.Start();
            // Stderr is redirected, so it must be drained or ffmpeg can block on a full pipe.
            proc.BeginErrorReadLine();
            using var kill = cts.Token.Register(() => proc.Kill());
            await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);

            if (proc.ExitCode == 0 && System.IO.File.Exists(tmp))
            {
                System.IO.File.Move(tmp, output, true);
                return true;
            }
        }
        catch (OperationCanceledException)
        {
            _log.LogWarning("[JellyThumb] Frame extraction timed out: {Input} @{Pos}s", input, pos);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[JellyThumb] Frame extraction failed: {Input} @{Pos}s", input, pos);
        }
        // This is reached only on failure and removes any partial output. File.Delete on a missing
        // file does not throw.
        try { System.IO.File.Delete(tmp); } catch { }
        return false;
    }
}
