// Stand-in for FastReport's Designer program: it opens a template with the FastReport stand-in and
// lists what a designer would show (connections, data sources, relations, data bands). It edits nothing.
using System;
using System.Linq;
using FastReport;
using FastReport.Data;

namespace Designer
{
    static class Program
    {
        static int Main(string[] args)
        {
            var report = new Report();
            try
            {
                report.Load(args[0]);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Designer: the report cannot be opened: " + ex.Message);
                return 1;
            }
            Console.WriteLine("Designer: " + args[0]);
            foreach (DataConnectionBase connection in report.Dictionary.Connections)
                Console.WriteLine("  Connection " + connection.Name + ": " + connection.ConnectionString);
            foreach (DataSourceBase ds in report.Dictionary.AllObjects.OfType<DataSourceBase>())
                Console.WriteLine("  Data source " + ds.Name + ": " + string.Join(", ", ds.Columns.Select(c => c.Name)));
            foreach (Relation r in report.Dictionary.Relations)
                Console.WriteLine("  Relation " + r.Name + ": " + r.ParentDataSource?.Name + " -> " + r.ChildDataSource?.Name);
            foreach (DataBand band in report.AllObjects.OfType<DataBand>())
                Console.WriteLine("  Data band " + band.Name + ": " + band.DataSource?.Name + " " + band.Relation?.Name);
            return 0;
        }
    }
}
