/*
 * Holds the descriptive settings of a Blitz replay: biome, optional seed, difficulty, human owner
 * and revision strings. The constructor checks every field and throws on bad input, so an instance
 * only exists with valid values. All properties are read-only, and RestoresSeed is fixed to false
 * whatever Seed holds.
 */
using System;
using QuariRen.Definitions;
using QuariRen.Core;
namespace QuariRen.Core {
 public sealed class BlitzReplayMetadata {
  public string Biome { get; }
  public int? Seed { get; }
  public bool RestoresSeed { get { return false; } }
  public string Difficulty { get; }
  public MatchKind Kind { get; }
  public long HumanOwner { get; }
  public string ContentRevision { get; }
  public string RulesRevision { get; }
  public string ModeRulesVersion { get; }
  public long ModeContentRevision { get; }
  public MatchStamp SourceStamp { get; }
  public BlitzReplayMetadata(string biome,int? seed,string difficulty,MatchKind kind,long humanOwner,string contentRevision,string rulesRevision,string modeRulesVersion,long modeContentRevision,MatchStamp sourceStamp) {
   BiomeDefinition b;
   if(string.IsNullOrEmpty(biome)||!BiomeDefinitions.TryGet(biome,out b)) throw new ArgumentException("Unknown biome.","biome");
   // Only the exact lowercase values easy, normal and hard are accepted.
   if(difficulty!="easy"&&difficulty!="normal"&&difficulty!="hard") throw new ArgumentException("Invalid difficulty.","difficulty");
   if(kind!=MatchKind.Blitz) throw new ArgumentException("Kind must be Blitz.","kind");
   // The owner must be nonzero and within plus or minus 2^53-1, the largest integer a double holds
   // exactly.
   if(humanOwner==0L||humanOwner<-9007199254740991L||humanOwner>9007199254740991L) throw new ArgumentOutOfRangeException("humanOwner");
   if(string.IsNullOrEmpty(contentRevision)||contentRevision.Length>128) throw new ArgumentException("Invalid content revision.","contentRevision");
   if(string.IsNullOrEmpty(rulesRevision)||rulesRevision.Length>128) throw new ArgumentException("Invalid rules revision.","rulesRevision");
   if(string.IsNullOrEmpty(modeRulesVersion)||modeRulesVersion.Length>128) throw new ArgumentException("Invalid mode rules version.","modeRulesVersion");
   // Must be strictly positive.
   if(modeContentRevision<=0L) throw new ArgumentOutOfRangeException("modeContentRevision");
   Biome=biome;Seed=seed;Difficulty=difficulty;Kind=kind;HumanOwner=humanOwner;
   ContentRevision=contentRevision;RulesRevision=rulesRevision;ModeRulesVersion=modeRulesVersion;
   ModeContentRevision=modeContentRevision;SourceStamp=sourceStamp;
  }
 }
}
