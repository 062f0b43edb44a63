/*
 * HTTP support endpoints: one returns machine and version info, and one starts an application
 * update.
 */
using RenveLio.Models.Output;
using RenveLio.Services;
using FluentResults;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace RenveLio.Controllers;

[Route(RouteConstants.SUPPORT_ROOT)]
public class SupportController : Controller
{
    private readonly IUpdateService _updateService;
    private readonly IAppVersionService _versionService;
    public SupportController(IUpdateService updateService, IAppVersionService versionService)
    {
        _updateService = updateService;
        _versionService = versionService;
    }

    [HttpGet("machine")]
    public MachineInfo GetMachineInfo() => _versionService.GetMachineInfo();

    [HttpPost("update")]
    public IActionResult UpdateApp()
    {
        // Ok is returned as soon as UpdateApplication returns; the response says nothing about
        // whether an update took place.
        _updateService.UpdateApplication();
        return Ok();
    }
}
