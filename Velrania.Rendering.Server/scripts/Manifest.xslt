<?xml version="1.0" encoding="utf-8"?>
<!-- The dashboard manifest (DashboardManifest serialized, root renamed Manifest) as an HTML list of
     links to the renderer, one per dashboard the user can see. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes" />
  <xsl:template match="/Manifest">
    <html>
      <head><title>Dashboards</title></head>
      <body>
        <ul>
          <xsl:for-each select="Dashboards/DashboardItem">
            <li><a href="Renderer?xaml={@Id}"><xsl:value-of select="Title" /></a></li>
          </xsl:for-each>
        </ul>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
