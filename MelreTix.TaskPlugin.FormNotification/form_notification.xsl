<?xml version="1.0" encoding="utf-8"?>
<!-- The body of the FormNotification plug-in's mail, transformed from the request's XML (iapi.instancexml);
     the plug-in then puts the form's answers in place of @formdata, the comments in place of @comments and its
     Version setting in place of @catalog_version. The build copies it to plugins/FormNotification/, under
     plugins_path, where the plug-in finds it. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" />
  <xsl:template match="/">Request: <xsl:value-of select="/Instance/Name" /> (version @catalog_version)

@formdata@comments</xsl:template>
</xsl:stylesheet>
