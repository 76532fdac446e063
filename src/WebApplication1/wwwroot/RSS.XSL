<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8"/>
  <xsl:template match="/">
    <html>
      <head><title><xsl:value-of select="rss/channel/title"/></title></head>
      <body>
        <h2><xsl:value-of select="rss/channel/title"/></h2>
        <xsl:for-each select="rss/channel/item">
          <h3><a href="{link}"><xsl:value-of select="title"/></a></h3>
          <p><xsl:value-of select="pubDate"/></p>
          <p><xsl:value-of select="description"/></p>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
