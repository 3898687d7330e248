/*
 * Immutable value pairing a site's URL and title with one object's title, URL and type.
 */
namespace SharepointToolbox.Core.Models;

public record LocationInfo(string SiteUrl, string SiteTitle, string ObjectTitle, string ObjectUrl, string ObjectType);
