/*
 * Plain data types with no logic: a sync status that adds a download URL and a nullable modified
 * time, and shapes for record lookups, asset field references, field values and uploaded asset
 * details.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace SubTotal
{
  public class ICloudSyncStatus : SyncStatus
  {
    public string DownloadUrl { get; set; }
    /// <summary>
    /// Nullable, so a status can exist with no modified time set.
    /// </summary>
    public DateTimeOffset? MyModifiedDate { get; set; }
  }

  [Preserve(AllMembers = true)]
  public class ICloudLookup
  {
    public string recordName { get; set; }
  }

  [Preserve(AllMembers = true)]
  public class ICloudAssetField
  {
    public string recordName { get; set; }
    public string recordType { get; set; }
    public string fieldName { get; set; }
  }

  [Preserve(AllMembers = true)]
  public class ICloudField
  {
    /// <summary>
    /// Typed as object, so one field shape can hold a value of any type.
    /// </summary>
    public object value { get; set; }
  }

  [Preserve(AllMembers = true)]
  public class ICloudAsset
  {
    public string fileChecksum { get; set; }
    public long size { get; set; }
    public string wrappingKey { get; set; }
    public string receipt { get; set; }
    public string referenceChecksum { get; set; }
    public string downloadURL { get; set; }
  }

  [Preserve(AllMembers = true)]
  public class UploadAssetResponse
  {
    /// <summary>
    /// The upload response carries its asset details only under this property.
    /// </summary>
    public ICloudAsset singleFile { get; set; }
  }
}
