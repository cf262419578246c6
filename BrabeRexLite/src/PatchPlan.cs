/*
 * Builds an install list of every manifest file and a retire list holding only the retired paths
 * actually present, compared case-insensitively. ReplacementsVerified is true only when every
 * install path appears in the given set, and true for an empty install list.
 */
using System;using System.Linq;using System.Collections.Generic;
namespace BrabeRex.Lite {
public sealed class PatchPlan{
public IReadOnlyList<string> Install{get;private set;}
public IReadOnlyList<string> Retire{get;private set;}
public static PatchPlan Create(GameManifest manifest,IEnumerable<string> presentFiles){
    var present=new HashSet<string>(presentFiles,StringComparer.OrdinalIgnoreCase);
    return new PatchPlan{Install=manifest.Files.Select(f=>f.Path).ToList().AsReadOnly(),Retire=manifest.Retired.Where(present.Contains).ToList().AsReadOnly()};
}
public bool ReplacementsVerified(ISet<string> verified){
    return Install.All(path=>verified.Any(v=>string.Equals(v,path,StringComparison.OrdinalIgnoreCase)));
}
}}
