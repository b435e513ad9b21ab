<?xml version="1.0" encoding="utf-8"?>
<!-- The parameter report of a PSTX: ParametersStyleSheet.xsl under the PSTX's name. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="ParametersStyleSheet.xsl" />
  <xsl:variable name="family" select="'PSTX'" />
</xsl:stylesheet>
