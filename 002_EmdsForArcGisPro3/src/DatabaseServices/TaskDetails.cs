using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EmdsForArcGisPro3.DatabaseServices {
    //This takes the place of the old task struct that was used in EMDS3 (Task.cs)
    public class TaskDetails { 
        /// <summary>
        /// Every list is created here, so a new TaskDetails can be added to or enumerated without
        /// null checks. The setters can still replace a list with null.
        /// </summary>
        public TaskDetails()
        {
            MetadataCdps = new List<MetadataCDP>();
            MetadataLpas = new List<MetadataLPA>();
            MetadataNws = new List<MetadataNW>();
            MetadataBayesFusions = new List<MetadataBayesFusion>();
            MetadataGenerics = new List<MetadataGeneric>();
            MetadataScripts = new List<MetadataScript>();
            MetadataWorkFlows = new List<MetadataWorkflow>();
            Layers = new List<Layer>(); 
            Aliases = new List<Alias>();
            OutputAliases = new List<OutputAlias>();
        }
        public Guid      Id                     { get; set; }
        public string    TaskDetailName         { get; set; }
        public string    CreationUserNames      { get; set; }
        /// <summary>
        /// Model is not initialized, unlike the lists, so it stays null until a model is assigned.
        /// </summary>
        public byte[]    Model                  { get; set; }
        public string    ModelFilename          { get; set; }
        public DateTime  ModelUpdateDate        { get; set; } /// has to go with the model filename and the model its self (model/parameters) - this is used to check and see if the parameter have changed with the model being shared - to prompt the user about the change before they act in the ui
        public string    TaskStepsPerformed     { get; set; } /// String Array used mostly for checkboxes - keeps track of all the boxes that have been checked so that the route info can be restored on a task reload
        /// <summary>
        /// None of the DateTime properties are set here. Each holds DateTime.MinValue until
        /// assigned, so date comparisons must allow for that.
        /// </summary>
        public DateTime  CreationDateTime       { get; set; }
        public string    ModificationUserName   { get; set; }
        public DateTime  ModificationDate       { get; set; }
        /// <summary>
        /// The property comments call these "arrays", but each is a single string. This class does
        /// not define the separator, so splitting and joining must match whatever writes the value.
        /// </summary>
        public string    InputTables            { get; set; } /// String Array of the tables names used to read in from the EMDS local database to run a model engine with
        public string    ResultsTables          { get; set; } /// String Array of the output table names that a model engine writes to the EMDS local database - these tables have to be seeded with a schema that the engine can write to
        public string    ResultsAliasTables     { get; set; } /// It will be empty unless the output contains aliasable columns which will always be stored in the same table.	
        public string    InputRasterTables      { get; set; } /// String Array of table names holding logical or nominal rasters. If specified, identifies which input rasters to lookup cell values for, by record identifier, and to join into a single table of joined attributes to send to a model engine.
        public string    InputRasterFileNames   { get; set; } /// String Array of relative file paths for raster files included on upload. One per InputRasterTable, all concatenated into a single string. If specified, the files get attached to the GEFF file and uploaded to the server (used by Community models). Server side software is expected to use the acccompanying lookup table to resolve joined attributes to send to a model engine.
        public string    ResultsRasterFileNames { get; set; } /// Output files from running the model that get downloaded from an EMDS Community server (e.g., Raster or Image files). Provided information is sufficient to identify the file and to uniquely identify associated attributes stored in another location, presumably in the local database - pattern similar to InputRasterFileNames.
        public string    ResultsRasterTableNames{ get; set; } /// One string in which its string elements relate to each other. For each ResultsRasterFile there will be a corresponding table that stores most of the attributes associated with the different cell values in the raster.  The table will have a foreign key column that allows the table to be joined back to its corresponding raster.
        public string    EngineType             { get; set; } /// Spatial NetWorks, MetadataLPA, CDPNet, MetadataCDP, MetadataNetWorks, MetadataScript
        public string    DatabaseType           { get; set; } /// NULL, ESRIGeodatabase
        public string    DatabaseNames          { get; set; } /// NULL, NameofSqlLiteDB.sqlite
        public string    DatabaseConnectionString { get; set; } ///  This field is either blank or a duplicate of "TaskParameters" (may be empty in a "Community Model" scenario)
        public string    Category               { get; set; }
        public DateTime  StartDateTime          { get; set; }
        public DateTime  EndDateTime            { get; set; }
        /// <summary>
        /// ParentTaskID is a non-nullable Guid, so a task with no parent still carries a Guid value
        /// rather than null.
        /// </summary>
        public Guid      ParentTaskID           { get; set; }
        public bool      IsDisplayedOnMap       { get; set; }
        public bool      IsScenario             { get; set; }
        public string    Symbology              { get; set; }
        public string    Comments               { get; set; }
        public string    Misc                   { get; set; }
        public int       VersionID              { get; set; }
        public bool      IsCurrent              { get; set; }
        public bool      IsDeleted              { get; set; }

        /// <summary>
        /// Cross reference to the abstract MetadataBase class that stores all information common across models.
        //  This is referenced by Provenance 
        /// </summary>
        public List<MetadataLPA> MetadataLpas { get; set; }
        /// <summary>
        /// Each metadata kind has its own list, and one task can hold entries in several of them at
        /// once.
        /// </summary>
        public List<MetadataCDP> MetadataCdps { get; set; }
        public List<MetadataNW> MetadataNws { get; set; }
        public List<MetadataScript> MetadataScripts { get; set; }
        public List<MetadataGeneric> MetadataGenerics { get; set; }
        public List<MetadataBayesFusion> MetadataBayesFusions { get; set; }
        public List<MetadataWorkflow> MetadataWorkFlows { get; set; }
        public List<Layer> Layers { get; set; }
        public List<Alias> Aliases { get; set; }
        public List<OutputAlias> OutputAliases { get; set; }

        // link the Task Detail Model to their own unique and seperate provenance database link
        public Provenance Provenance { get; set; }
        public Guid ProvenanceId { get; set; }
    }
}
