/*
 * Parses the header of a NetCDF classic file and reads gridded values out of its data section.
 * ReadNetCdfHeader walks the header in file order: magic bytes, record count, dimension list,
 * global attributes, then each variable's name, dimension ids, attributes, type, size and data
 * offset. The three public methods share that parse: two report dimension lengths and variable
 * shapes, and the third reuses the same reader to seek into each 2-D variable's data. All numbers
 * in the file are big-endian, and every name and attribute value is padded to a 4-byte boundary.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace EmdsForArcGisPro3.DatabaseServices;

/// <summary>
/// Reads NetCDF classic files (CDF-1 and 64-bit offset CDF-2): dimensions, variable shapes and a window of the gridded variables.
/// </summary>
public partial class EmdsDataProcessor
{
    /// <summary>
    /// One variable from the header, with its dimension ids (indexes into NetCdfHeader.Dimensions,
    /// slowest first), its NetCDF type code and its data offset in bytes from the start of the
    /// file.
    /// </summary>
    private sealed class NetCdfVariable
    {
        public string Name;
        public int[] DimensionIds;
        public int Type;
        public long Begin;
    }

    private sealed class NetCdfHeader
    {
        /// <summary>
        /// Dimensions keep the file's order, so a variable's dimension id is its index in this
        /// list.
        /// </summary>
        public List<(string Name, int Length)> Dimensions = new List<(string, int)>();
        public List<NetCdfVariable> Variables = new List<NetCdfVariable>();
    }

    private static int ReadNetCdfInt(BinaryReader reader) => BinaryPrimitives.ReadInt32BigEndian(reader.ReadBytes(4));

    private static string ReadNetCdfName(BinaryReader reader)
    {
        int length = ReadNetCdfInt(reader);
        var name = Encoding.UTF8.GetString(reader.ReadBytes(length));
        // Skips the padding up to the next multiple of 4: a 5-byte name skips (4 - 1) % 4 = 3
        // bytes, and an 8-byte name skips (4 - 0) % 4 = 0.
        reader.ReadBytes((4 - length % 4) % 4);
        return name;
    }

    /// <summary>
    /// Byte sizes of the classic types: 1 byte, 2 char, 3 short, 4 int, 5 float, 6 double.
    /// </summary>
    private static int NetCdfTypeSize(int type) => type switch { 1 or 2 => 1, 3 => 2, 4 or 5 => 4, 6 => 8, _ => throw new InvalidDataException("Unknown NetCDF type " + type) };

    private static void SkipNetCdfAttributes(BinaryReader reader)
    {
        // Skips the list tag. An absent list has a count of zero, so the loop does nothing.
        ReadNetCdfInt(reader);
        int count = ReadNetCdfInt(reader);
        for (int i = 0; i < count; i++)
        {
            ReadNetCdfName(reader);
            int type = ReadNetCdfInt(reader);
            // The value size is element count times type size, and the read adds the padding to 4
            // bytes, as names do.
            int length = ReadNetCdfInt(reader) * NetCdfTypeSize(type);
            reader.ReadBytes(length + (4 - length % 4) % 4);
        }
    }

    private static NetCdfHeader ReadNetCdfHeader(BinaryReader reader)
    {
        var magic = reader.ReadBytes(4);
        // Accepts only "CDF" followed by version byte 1 (32-bit offsets) or 2 (64-bit offsets).
        if (magic.Length < 4 || magic[0] != 'C' || magic[1] != 'D' || magic[2] != 'F' || (magic[3] != 1 && magic[3] != 2))
            throw new InvalidDataException("Not a NetCDF classic file.");
        bool offset64 = magic[3] == 2;
        var header = new NetCdfHeader();
        // Skips the record count.
        ReadNetCdfInt(reader);

        // Skips the dimension list tag; the count follows it.
        ReadNetCdfInt(reader);
        int dimensionCount = ReadNetCdfInt(reader);
        for (int i = 0; i < dimensionCount; i++)
            header.Dimensions.Add((ReadNetCdfName(reader), ReadNetCdfInt(reader)));

        SkipNetCdfAttributes(reader);

        ReadNetCdfInt(reader);
        int variableCount = ReadNetCdfInt(reader);
        for (int i = 0; i < variableCount; i++)
        {
            var variable = new NetCdfVariable { Name = ReadNetCdfName(reader) };
            variable.DimensionIds = new int[ReadNetCdfInt(reader)];
            for (int d = 0; d < variable.DimensionIds.Length; d++)
                variable.DimensionIds[d] = ReadNetCdfInt(reader);
            SkipNetCdfAttributes(reader);
            variable.Type = ReadNetCdfInt(reader);
            // Skips the variable's size in bytes, which the reads below do not need because they
            // work it out from the dimensions.
            ReadNetCdfInt(reader);
            // The begin offset is 4 bytes in version 1 and 8 bytes in version 2, so this read must
            // match the magic byte or every following variable is misread.
            variable.Begin = offset64 ? BinaryPrimitives.ReadInt64BigEndian(reader.ReadBytes(8)) : ReadNetCdfInt(reader);
            header.Variables.Add(variable);
        }
        return header;
    }

    /// <summary>
    /// Opens its own reader, which is disposed once the header is parsed. Callers that only need
    /// metadata use this overload.
    /// </summary>
    private static NetCdfHeader ReadNetCdfHeader(string fileName)
    {
        using var reader = new BinaryReader(File.OpenRead(fileName));
        return ReadNetCdfHeader(reader);
    }

    public static Task<Dictionary<string, object>> ReturnDimensionsForNetCDFFileAsync(string fileName, IProgress<string> progress)
    {
        // Keys are dimension names compared case-insensitively, so two names that differ only in
        // case make Add throw.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var dimension in ReadNetCdfHeader(fileName).Dimensions)
            response.Add(dimension.Name, dimension.Length);
        return Task.FromResult(response);
    }

    /// <summary>The shape (lengths of its dimensions, slowest first) of every variable.</summary>
    public static Task<Dictionary<string, object>> CalculateShapeSectionsForNetCDFFile(string fileName)
    {
        var header = ReadNetCdfHeader(fileName);
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in header.Variables)
            response.Add(variable.Name, string.Join(",", variable.DimensionIds.Select(d => header.Dimensions[d].Length)));
        return Task.FromResult(response);
    }

    /// <summary>
    /// Reads the window [startY, startY + shapeY) x [startX, startX + shapeX) of every two-dimensional (y, x) variable
    /// into a table with columns X, Y and one column per variable.
    /// </summary>
    public static Task<Dictionary<string, object>> ReturnDataFromNetCDFFileAsync(string fileName, int startX, int startY, int shapeX, int shapeY, IProgress<string> progress)
    {
        // A single reader serves both the header parse and the seeks into the data, so the offsets
        // read from the header apply to this same stream.
        using var reader = new BinaryReader(File.OpenRead(fileName));
        var header = ReadNetCdfHeader(reader);
        // Keeps variables with exactly two dimensions, skips the char type (2), and skips those
        // whose first dimension has header length 0, which in the classic format is the record
        // dimension.
        var grids = header.Variables.Where(v => v.DimensionIds.Length == 2 && v.Type != 2 && header.Dimensions[v.DimensionIds[0]].Length > 0).ToList();

        var table = new DataTable("netcdf");
        table.Columns.Add("X", typeof(int));
        table.Columns.Add("Y", typeof(int));
        foreach (var grid in grids)
            table.Columns.Add(grid.Name, typeof(double));
        // Rows are added y-major, with x varying fastest. The fill loop below walks the same
        // order, so its running row counter lines up with these rows.
        for (int y = startY; y < startY + shapeY; y++)
            for (int x = startX; x < startX + shapeX; x++)
                table.Rows.Add(x, y);

        for (int g = 0; g < grids.Count; g++)
        {
            var grid = grids[g];
            // The row length of the stored grid is the full length of the second (x) dimension,
            // not the window width.
            int width = header.Dimensions[grid.DimensionIds[1]].Length;
            int size = NetCdfTypeSize(grid.Type);
            int row = 0;
            for (int y = startY; y < startY + shapeY; y++)
            {
                // Seeks to the first window cell of grid row y. For example, with width 100, a
                // 4-byte type, y = 2 and startX = 5, the offset is Begin + (2 * 100 + 5) * 4 =
                // Begin + 820.
                reader.BaseStream.Seek(grid.Begin + ((long)y * width + startX) * size, SeekOrigin.Begin);
                var bytes = reader.ReadBytes(shapeX * size);
                for (int x = 0; x < shapeX; x++, row++)
                {
                    var span = bytes.AsSpan(x * size, size);
                    // Column g + 2 holds this grid, because X and Y take columns 0 and 1. Type 6
                    // (double) takes the default arm.
                    table.Rows[row][g + 2] = grid.Type switch
                    {
                        1 => (double)(sbyte)span[0],
                        3 => BinaryPrimitives.ReadInt16BigEndian(span),
                        4 => BinaryPrimitives.ReadInt32BigEndian(span),
                        5 => BinaryPrimitives.ReadSingleBigEndian(span),
                        _ => BinaryPrimitives.ReadDoubleBigEndian(span)
                    };
                }
            }
        }

        return Task.FromResult(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "Data", table } });
    }
}
