<?xml version="1.0" encoding="utf-8"?>
<!-- The parameter report: a saved parameter file (ParameterUIObjectsCollection.Serialize) as HTML,
     one table a parameter group. ParametersStyleSheetPSTX.xsl imports it with another family. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="no" />
  <xsl:variable name="family" select="'PSE'" />

  <xsl:template match="/Parameters">
    <html>
      <head><title><xsl:value-of select="$family" /> Parameters</title></head>
      <body>
        <h1><xsl:value-of select="$family" /> Parameters</h1>
        <p>Softstarter: <xsl:value-of select="@DeviceName" /><br />Saved: <xsl:value-of select="@DateTime" /><br />Tool version: <xsl:value-of select="@ToolVersion" /></p>
        <xsl:for-each select="ParameterUIObjectsDictionary/item">
          <h2><xsl:value-of select="key/string" /></h2>
          <table border="1" cellpadding="3">
            <tr><th>Parameter</th><th>Value</th><th>Unit</th><th>Min</th><th>Max</th><th>Default</th><th>Description</th></tr>
            <xsl:for-each select="value/ArrayOfParameterUIObject/ParameterUIObject">
              <tr>
                <td><xsl:value-of select="Name" /></td>
                <td><xsl:value-of select="Value" /></td>
                <td><xsl:value-of select="Units" /></td>
                <td><xsl:value-of select="MinValue" /></td>
                <td><xsl:value-of select="MaxValue" /></td>
                <td><xsl:value-of select="DefaultValue" /></td>
                <td><xsl:value-of select="Description" /></td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
