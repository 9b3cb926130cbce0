/*
 * Serves and saves the HTML shown as the application's home page. Reads try the primary file first
 * and fall back to the copy under the web root when it is missing. Saves always write to the
 * primary path, which on Azure is that same web-root folder and otherwise the program-data folder.
 * Every action requires an authenticated user, and saving additionally requires the administrator
 * right.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Models.Planning;
using RENLAREL.Services;
using Serilog;
using System.IO.Abstractions;

namespace RENLAREL.Controllers.Configuration
{
    [Route("api/[controller]")]
    [Produces("application/json")]
    [Authorize]
    public class HomeController : RENLARELController
    {
        private readonly IWebHostEnvironment _hostingEnv;
        private readonly IFileSystem _fileSystem;
        private readonly IAppInfoService _appInfoService;
        private readonly IProgramDataService _programDataService;
        /// <summary>
        /// The file name is shared by the primary and fallback locations, so only the folder
        /// differs between them.
        /// </summary>
        private readonly string HomePageFileName = "home-page.html";

        public HomeController(IWebHostEnvironment hostingEnv,
            IFileSystem fileSystem,
            IAppInfoService appInfoService,
            IProgramDataService programDataService,
            IResponseService responseService)
            : base(responseService)
        {
            _hostingEnv = hostingEnv;
            _fileSystem = fileSystem;
            _appInfoService = appInfoService;
            _programDataService = programDataService;
        }

        [HttpGet]
        public async Task<ActionResult<string>> GetHomePageHtmlFileContent()
        {
            string fileHomeFilePath = GetHomeHtmlFilePath();
            // If no saved page exists yet, the web-root copy is read instead; if that file is
            // missing too, ReadAllTextAsync throws.
            if (!_fileSystem.File.Exists(fileHomeFilePath))
            {
                fileHomeFilePath = GetFallbackHomePageFilePath();
            }

            string output = await _fileSystem.File.ReadAllTextAsync(fileHomeFilePath);

            return output;
        }

        [HttpPost]
        [RequiresApplicationAdministratorRight()]
        public ActionResult SaveHomePageHtmlFile([FromBody()] HtmlPageModel htmlPage)
        {
            // An invalid body returns the ModelState errors as a 400 before any file is touched.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            string homePageHtmlFilePath = GetHomeHtmlFilePath();
            try
            {
                System.IO.File.WriteAllText(homePageHtmlFilePath, htmlPage.content);
            }
            catch (Exception ex)
            {
                // These checks must come before the IOException one, because
                // DirectoryNotFoundException and PathTooLongException derive from IOException and
                // would otherwise get the file-opening message.
                if (ex is ArgumentException || ex is PathTooLongException || ex is DirectoryNotFoundException)
                {
                    Log.Error(ex, "Error in specified path " + homePageHtmlFilePath);
                    return BadRequest("Error in specified path " + homePageHtmlFilePath);
                }

                if (ex is IOException)
                {
                    Log.Error(ex, "Error when opening the file " + homePageHtmlFilePath + ": ");
                    return BadRequest("Error when opening the file " + homePageHtmlFilePath);
                }

                if (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    Log.Error(ex, "Error with permissions to write into the file " + homePageHtmlFilePath);
                    return BadRequest($"Error with permissions to write into the file " + homePageHtmlFilePath);
                }

                // Any other exception is only logged, and execution then falls through to Ok().
                Log.Error(ex, "Error when modifying the file " + homePageHtmlFilePath);
            }

            return Ok();
        }

        private string GetHomeHtmlFilePath()
        {
            // On Azure the home page is kept in the web-root folder, so the primary and fallback
            // paths are the same there.
            string folder = _appInfoService.IsHostedOnAzure()
                ? GetFallbackHomePagePath()
                : _programDataService.GetProgramDataPath();
            return Path.Combine(folder, HomePageFileName);
        }

        private string GetFallbackHomePagePath()
        {
            return Path.Combine(_hostingEnv.WebRootPath, "home-page");
        }

        private string GetFallbackHomePageFilePath()
        {
            return Path.Combine(GetFallbackHomePagePath(), HomePageFileName);
        }
    }
}
