/*
 * Hand-builds a tiny NetCDF classic file byte by byte. It then checks that EmdsDataProcessor reads
 * the file's dimension sizes, the variable's shape string and a one-row window of cells.
 */
using System.Buffers.Binary;
using System.Data;
using EmdsForArcGisPro3.DatabaseServices;
using Xunit;

namespace EmdsForArcGisPro3.Tests;

public class NetCdfTests
{
    // A NetCDF classic file with dimensions y = 2, x = 3 and one float variable ndvi(y, x) holding 0.0 .. 0.5.
    private static string WriteGrid()
    {
        var bytes = new List<byte>();
        void Int(int value) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, value); bytes.AddRange(b); }
        // Each name is written as its length, its ASCII bytes, then zero padding to a 4-byte
        // boundary: "y" gets 3 pad bytes and "ndvi" gets none.
        void Name(string name) { Int(name.Length); bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(name)); bytes.AddRange(new byte[(4 - name.Length % 4) % 4]); }
        bytes.AddRange("CDF\u0001"u8.ToArray());
        Int(0);
        Int(10); Int(2); Name("y"); Int(2); Name("x"); Int(3);
        Int(0); Int(0);
        // Declares the float variable over dimension ids 0 (y) and 1 (x) with 24 data bytes (6
        // cells × 4). The data starts at offset 96, which is exactly the length of the header
        // written up to here.
        Int(11); Int(1); Name("ndvi"); Int(2); Int(0); Int(1); Int(0); Int(0); Int(5); Int(24); Int(96);
        for (int i = 0; i < 6; i++)
        {
            var b = new byte[4];
            // The cells are row-major, so cell (x, y) holds (y*3 + x)/10.
            BinaryPrimitives.WriteSingleBigEndian(b, i / 10f);
            bytes.AddRange(b);
        }
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".nc");
        File.WriteAllBytes(file, bytes.ToArray());
        return file;
    }

    [Fact]
    public async Task ReadsDimensionsShapesAndAWindowOfTheGrid()
    {
        var file = WriteGrid();

        var dimensions = await EmdsDataProcessor.ReturnDimensionsForNetCDFFileAsync(file, null);
        var shapes = await EmdsDataProcessor.CalculateShapeSectionsForNetCDFFile(file);
        // The assertions imply that this window is row y = 1, columns x = 1..2: (1,1) is index 4,
        // giving 0.4, and (2,1) is index 5, giving 0.5.
        var window = (DataTable)(await EmdsDataProcessor.ReturnDataFromNetCDFFileAsync(file, 1, 1, 2, 1, null))["Data"];
        File.Delete(file);

        Assert.Equal(2, dimensions["y"]);
        Assert.Equal(3, dimensions["x"]);
        Assert.Equal("2,3", shapes["ndvi"]);
        Assert.Equal(2, window.Rows.Count);
        Assert.Equal(0.4, (double)window.Rows[0]["ndvi"], 5);
        Assert.Equal((2, 1), ((int)window.Rows[1]["X"], (int)window.Rows[1]["Y"]));
        Assert.Equal(0.5, (double)window.Rows[1]["ndvi"], 5);
    }
}
