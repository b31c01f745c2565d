/*
 * Builds a thumbnail render request with the default thumbnail size, scale-to-fit layout, a pixel
 * ratio of 1 and empty, non-null filter and image collections, so callers supply only the command
 * and the XAML file.
 */
using System.Collections.Generic;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Service
{
	internal static class ThumbnailUtils
	{
		internal static InterDomainData CreateMockIddForThumbnail(string command, string xamlFile)
		{
			var data = new InterDomainData();
			data.Command = command;
			data.Width = SettingDefaults.ThumbnailWidth;
			data.Height = SettingDefaults.ThumbnailHeight;
			data.Layout = Layout.ScaleToFit;
			data.DeliveryMode = DeliveryMode.RenderBothToFiles;
			data.Filters = new Dictionary<string, string>();
			data.ImageData = new List<DashboardImage>();
			data.DevicePixelRatio = 1;
			data.XamlFile = xamlFile;
			return data;
		}
	}
}
