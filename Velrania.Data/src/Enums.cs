/*
 * Lists the kinds of data source, simulated column and table parameter that the data layer can
 * name.
 */
using System;

namespace Velrania.Data
{
    public enum DataSourceType
    {
        /// <summary>
        /// First member, so it is the enum's default value 0.
        /// </summary>
        Unknown,
        Simulated,
        Disconnected,
        SkyDriveExcel,
        SQLServer,
        Oracle,
        Azure,
        Sharepoint,
        OData,
        ODBC,
        SSAS,
        OleDbFolder,
        OleDbTable,
        XmlFolder,
        XmlTable
    }

    public enum SimulatedColumnKind
    {
        DateCoordinate,
        Numeric,
        String
    }

    public enum GenericTableParameterKind
    {
        Numeric,
        String,
        DateTime,
        Boolean,
        DataQuery
    }
}
