using System.Diagnostics.CodeAnalysis;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Data.Sqlite;
using OpenXmlSpreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace DalleRio.Core;

public sealed partial class ShopDatabase
{
}
