<?xml version="1.0" encoding="utf-8"?>
<!--
Template Name: Forms on Top
Template Description: The request's name and process, then each task in order with its state.
Preview Image: blank.gif
  Applied by MelreTix.Service GetRequestHtml to the request (the Instance contract as XmlSerializer writes it, with
  Application_Path appended); listed by StyleTemplateService from the first lines above.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes" />
  <xsl:template match="/Instance">
    <div class="request">
      <h1><xsl:value-of select="Name" /></h1>
      <p class="process"><xsl:value-of select="ProcessName" /></p>
      <table class="tasks">
        <xsl:for-each select="InstanceTasks/InstanceTask">
          <tr>
            <td><xsl:value-of select="BaseTask/Name" /></td>
            <td><xsl:value-of select="TaskState" /></td>
            <td><xsl:value-of select="EndDateF" /></td>
          </tr>
        </xsl:for-each>
      </table>
    </div>
  </xsl:template>
</xsl:stylesheet>
