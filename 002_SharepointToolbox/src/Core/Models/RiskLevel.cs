/*
 * Risk grades from High down to Low, plus ReadOnly; default(RiskLevel) is High.
 */
namespace SharepointToolbox.Core.Models;

public enum RiskLevel
{
    High,
    Medium,
    Low,
    ReadOnly,
}
