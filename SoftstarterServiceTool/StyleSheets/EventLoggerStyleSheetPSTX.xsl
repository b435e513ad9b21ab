<?xml version="1.0" encoding="utf-8"?>
<!-- The event log report: a saved PSTX event log (EventlogWindowPSTX.Save) as HTML, the events by
     category, latest first. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="no" />

  <xsl:template match="/EventLoggerPSTX">
    <html>
      <head><title><xsl:value-of select="@Title" /></title></head>
      <body>
        <h1><xsl:value-of select="@Title" /></h1>
        <p>Softstarter: <xsl:value-of select="@DeviceName" /><br />Saved: <xsl:value-of select="@DateTime" /><br />Tool version: <xsl:value-of select="@ToolVersion" /></p>
        <table border="1" cellpadding="3">
          <tr><th>Category</th><th>Time</th><th>Code</th><th>Event</th><th>Type</th><th>Count</th><th>Additional info</th><th>Description</th></tr>
          <xsl:for-each select="ArrayOfEventlogPSTXObject/EventlogPSTXObject">
            <xsl:sort select="EventSortCategory" />
            <xsl:sort select="DateTime" order="descending" />
            <tr>
              <td><xsl:value-of select="EventLogCategory" /></td>
              <td><xsl:value-of select="translate(substring(DateTime, 1, 19), 'T', ' ')" /></td>
              <td><xsl:value-of select="EventCodeText" /></td>
              <td><xsl:value-of select="EventCodeName" /></td>
              <td><xsl:value-of select="EventTypeText" /></td>
              <td><xsl:value-of select="EventCount" /></td>
              <td><xsl:value-of select="EventAddInfo" /></td>
              <td><xsl:value-of select="Description" /></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
