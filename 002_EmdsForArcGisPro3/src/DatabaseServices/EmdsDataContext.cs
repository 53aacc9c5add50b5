namespace EmdsForArcGisPro3.DatabaseServices;

using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;

using Formatting = Newtonsoft.Json.Formatting;

#region Data Context

public class EMDSDataContext : DbContext
{
    public EMDSDataContext(string v)
    {
        Database.SetConnectionString(v);
    }

    public EMDSDataContext()
    {
    }

    public DbSet<Project> Projects { get; set; }

    public DbSet<ProjectTableLookup> ProjectTableLookups { get; set; }

    public DbSet<LayerSymbology> LayerSymbologies { get; set; }

    public DbSet<SpatialReference> SpatialReferences { get; set; }

    public DbSet<Provenance> Provenances { get; set; }

    public DbSet<AppSetting> AppSettings { get; set; }

    public DbSet<TaskDetails> TaskDetails { get; set; }

    public DbSet<Alias> Aliases { get; set; }

    public DbSet<OutputAlias> OutputAliases { get; set; }

    public DbSet<MetadataCDP> MetadataCdps { get; set; }

    public DbSet<MetadataBayesFusion> MetadataBayesFusions { get; set; }

    public DbSet<MetadataGeneric> MetadataGenerics { get; set; }

    public DbSet<MetadataLPA> MetadataLpas { get; set; }

    public DbSet<MetadataNW> MetadataNws { get; set; }

    public DbSet<MetadataScript> MetadataScripts { get; set; }

    public DbSet<MetadataWorkflow> MetdataWorkflows { get; set; }

    public DbSet<Report> Reports { get; set; }

    public DbSet<MetadataActivity> MetadataActivities { get; set; }

    public DbSet<Layer> Layers { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        try
        {
            if (!optionsBuilder.IsConfigured)
                optionsBuilder.UseSqlite("Data Source=" + Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\Emds9_Projects\\emdsInfo.Sqlite");
        }
        catch (Exception error)
        {
            Debug.WriteLine(error.Message);
        }
    }
}
#endregion

#region Data Models

#if INLINE_ENTITIES // the entity files beside this one hold these classes
public class ProjectTableLookup
{
    public Guid ID { get; set; }

    [Required]
    [MaxLength(100)]
    public string? TableName { get; set; }

    [Required]
    [MaxLength(100)]
    public string? TableNameDb { get; set; }

    [Required]
    [MaxLength(10)]
    public string? TableType { get; set; }

    [Required]
    [MaxLength(500)]
    public string? ProjectPath { get; set; }

    [Required]
    [MaxLength(100)]
    public string? AliasTable { get; set; }

    [Required]
    [MaxLength(100)]
    public string? AliasOriginalTable { get; set; }

    [Required]
    public string? Misc { get; set; }

    public Guid ProjectId { get; set; }

    [Required]
    public string? Workspace { get; set; }

    [Required]
    public string? Comments { get; set; }
}

public class LayerSymbology
{
    public Guid Id { get; set; }
    public long Count { get; set; }
    public long Red { get; set; }
    public long Green { get; set; }
    public long Blue { get; set; }
    public long Alpha { get; set; }
    public bool State { get; set; }

    [MaxLength(100)]
    public string? Misc { get; set; }

    [MaxLength(100)]
    public string? FillStyleName { get; set; }
}

public class Project
{
    public Guid Id { get; set; }
    public string? ProjectPath { get; set; }
    public DateTime CreationDate { get; set; }
    public DateTime ModifiedDate { get; set; }
    public string? Comments { get; set; }
    public string? Misc { get; set; }
    public string? SpatialReferenceName { get; set; }
    public bool IsCurrent { get; set; }
    public int VersionID { get; set; }
}

public class SpatialReference
{
    public Guid Id { get; set; }
    public string? SpatialRefName { get; set; }
    public DateTime CreationDate { get; set; }
    public int SkipAmount { get; set; }
    public string? Misc { get; set; }
    public string? CreationUserName { get; set; }
    public string? ModifiedUserName { get; set; }
    public DateTime ModifiedDate { get; set; }
    public string? TypeSource { get; set; }
    public string? TypeDestination { get; set; }
    public string? Comments { get; set; }

    public string? Layers { get; set; }
    public string? OriginalSourceTablesNames { get; set; }
    public string? OriginalSourceTablesDbTypes { get; set; }

    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
}

public class Provenance
{
    public Guid Id { get; set; }

    [Required]
    [MaxLength(100)]
    public string SourceTableName { get; set; }

    [Required]
    [MaxLength(100)]
    public string DestinationTableName { get; set; }

    [Required]
    [MaxLength(100)]
    public string SourceFields { get; set; }

    [Required]
    [MaxLength(100)]
    public string DestinationFields { get; set; }

    [Required]
    [MaxLength(100)]
    public string SourceValues { get; set; }

    [Required]
    [MaxLength(100)]
    public string DestinationValues { get; set; }

    public DateTime CreationDate { get; set; }

    [MaxLength(100)]
    public string CreationUserName { get; set; }

    public int SkipAmount { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public string Misc { get; set; }

    [MaxLength(100)]
    public string DestinationFieldData { get; set; }

    public Guid SpatialReferenceId { get; set; }
}

#endif

public class AppSetting
{
    public Guid Id { get; set; }
    public string Misc { get; set; }
    public string GeneralSymbology { get; set; }
    public bool DownloadMajorEditionsOnly { get; set; }
    public bool DownloadDevEditions { get; set; }
    public string DefaultDataProjectDirectory { get; set; }
    public string CurrentVersionNumber { get; set; }
    public string EmdsProjectTree { get; set; }
}

#if INLINE_ENTITIES // the entity files beside this one hold these classes
public class TaskDetails
{
    public Guid Id { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public DateTime CreationDate { get; set; }
    public string Comments { get; set; }
    public string Misc { get; set; }
    public string Parameters { get; set; }
    public string SourceFile { get; set; }
    public string WorkflowBlock { get; set; }
    public string Status { get; set; }
    public string Type { get; set; }
    public string CreationUserName { get; set; }
    public string Script { get; set; }
    public int VersionId { get; set; }
    public bool IsCurrent { get; set; }
    public string EngineType { get; set; }
    public string ExecutableCommand { get; set; }
}

#endif

public class Alias
{
    public Guid Id { get; set; }
    public string DataSourceFieldName { get; set; }
    public string ModelFieldName { get; set; }
    public string DataSourceAliasName { get; set; }
    public bool IsNetweaverAlias { get; set; }
    public bool IsKeyField { get; set; }
    public bool IsDisplayField { get; set; }
    public string DefaultValue { get; set; }
    public string DatabaseTypes { get; set; }
    public string DataSourceFieldNames { get; set; }
    public string DataRequirements { get; set; }
    public string Comments { get; set; }
    public string Misc { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsDeleted { get; set; }
    public TaskDetails TaskDetail { get; set; }
    public Guid TaskDetailId { get; set; }
}

#if INLINE_ENTITIES // the entity files beside this one hold these classes
public class MetadataCDP
{
    public Guid Id { get; set; }
    public string CategoryFieldName { get; set; }
    public string CategoryFieldNameDb { get; set; }
    public string CategoryFieldTable { get; set; }
    public string CategoryFieldTableDb { get; set; }
    public bool IsSpatial { get; set; }
    public bool IsTable { get; set; }
    public bool IsRaster { get; set; }
    public bool IsSource { get; set; }
    public bool IsProcessed { get; set; }
    public bool IsOutput { get; set; }
    public bool HasAliases { get; set; }
    public string SourceValues { get; set; }
    public string OutcomeValues { get; set; }
    public string EllicitorValues { get; set; }
    public string DatabaseFieldTypes { get; set; }
    public string DatabaseFieldNames { get; set; }
    public string Misc { get; set; }
    public bool IsKeyField { get; set; }
    public bool IsRequiredField { get; set; }
    public string SpatialDataLocation { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsDeleted { get; set; }
}

public class MetadataBayesFusion
{
    public Guid Id { get; set; }
}

public class MetadataGeneric
{
    public Guid Id { get; set; }
    public string Misc { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsDeleted { get; set; }
}

public class MetadataLPA
{
    public Guid Id { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsDeleted { get; set; }
}

public class MetadataNW
{
    public Guid Id { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsDeleted { get; set; }
}

public class MetadataScript
{
    public Guid Id { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsDeleted { get; set; }
}

public class MetadataWorkflow
{
    public Guid Id { get; set; }
    public string WorkflowName { get; set; }
    public DateTime WorkflowLastRunDate { get; set; }
    public string Blocks { get; set; }
    public string Misc { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsDeleted { get; set; }
}

public class Report
{
    public Guid Id { get; set; }
    public string Misc { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsDeleted { get; set; }
}

public class OutputAlias
{
    public Guid? Id { get; set; }
    public string DataSourceFileFieldName { get; set; }
    public string DataSourceTableFieldName { get; set; }
    public string DataTableName { get; set; }
    public string DataSourceFileName { get; set; }
    public string ModelFieldName { get; set; }
    public string DataSourceAliasName { get; set; }
    public bool IsNetweaverAlias { get; set; }
    public bool IsKeyField { get; set; }
    public bool IsDisplayField { get; set; }
    public string DefaultValue { get; set; }
    public string DatabaseTypes { get; set; }
    public string DataSourceFieldNames { get; set; }
    public string DataRequirements { get; set; }
    public string Comments { get; set; }
    public string Misc { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsDeleted { get; set; }
}

public class Layer
{
    public Guid Id { get; set; }
    public string LayerDataSource { get; set; }
    public string LayerName { get; set; }
    public string LayerContainer { get; set; }
    public string BaseName { get; set; }
}

public class MetadataActivity
{
    public Guid Id { get; set; }
    public string Misc { get; set; }
    public int VersionID { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsDeleted { get; set; }
}
#endif
#endregion
