/*
 * Enumerates three kinds of chart label: none, bytes or string.
 */
using System;
using System.Web;
using Privobex.Serialization;
using Privobex.Web;
using System.Text.Json;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal enum ChartLabelType
    {
        None,
        Bytes,
        String
    }
}
