/*
 * Estimates seconds saved from a set of action counts via ActionWeightTable, for any caller with a
 * resolved workspace; it checks no role and stores nothing.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Services.Roi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TalvaTor.Backend.Controllers;

[Route("api/roi")]
public class RoiController : WorkspaceApiController
{
    public RoiController(WorkspaceContext workspace) : base(workspace) { }

    [HttpPost("estimate")]
    public ActionResult<EstimateRoiResponse> Estimate([FromBody] EstimateRoiRequest req)
    {
        if (RequireWorkspace(out _) is { } err) return err;
        return Ok(new EstimateRoiResponse(ActionWeightTable.EstimateSecondsSaved(req.ActionCounts)));
    }
}
