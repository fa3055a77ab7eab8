/*
 * Immutable records for session data: slot targets with geometry, recovery markers that list files
 * with sizes and hashes, and the plan and outcome of a recovery deletion pass.
 */
using System;
namespace AutoAdvance.Core;
public sealed record OrganizationTarget(int Slot,string SlotId,string Geometry);
public sealed record RecoveryFile(string Path,long Bytes,string Hash);
public sealed record RecoveryMarker(int Schema,string Owner,Guid Id,string State,DateTimeOffset? Completed,string ManifestHash,string Method,RecoveryFile[] Files,bool Pinned=false);
public sealed record RecoveryPlan(int Total,int Protected,long Bytes,Guid[] Expired,bool Bounded=false);
public sealed record RecoveryResult(RecoveryPlan Plan,int Deleted,int Errors,bool Locked=false);
