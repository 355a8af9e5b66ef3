using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obvetro.Workflow.AppService
{
    public partial class NotificationFormatter
    {
        // Creates the table for a grid view
        private void handleGrid(dynamic grid)
        {
            // CultureInfo throws for a locale name it does not recognise.
            CultureInfo culture = new CultureInfo(_token.Locale);

            // Gets the values(rows) of the grid view
            dynamic gridValues = grid.gridCellValues;


            // Defines how we format a date
            string dateFormat = _token.GetDataInstance().GlobalDateFormat;

            // Sets a default for dateFormat if their is none in the database
            if (string.IsNullOrEmpty(dateFormat))
            {
                dateFormat = culture.DateTimeFormat.ShortDatePattern;
            }

            // nothing to build without rows
            if (gridValues == null || gridValues.Length <= 0)
            {
                // Returning here leaves colHeaders and rows untouched on the grid.
                return;
            }

            // if the grid has defined headers
            if (grid.gridColumnHeaders != null)
            {
                // sets gridColHeaders to what we defined of in the design time headers
                grid.colHeaders = grid.gridColumnHeaders;
            }
            else
            {
                // this part autogenerates the column names if it has none defined
                List<object> _gridHeaders = new List<object>();
                // creates a header for each member name of the first row, skipping the delete column
                foreach (var value in gridValues[0].GetDynamicMemberNames())
                {
                    if (value != "delete")
                    {
                        _gridHeaders.Add(value);
                    }
                }

                grid.colHeaders = _gridHeaders.ToArray(); // updates headers
            }

            var _gridFormat = new List<object[]>();

            // iterate for all the arrays
            foreach (var gridValue in gridValues)
            {
                var gridDisplayRow = new List<object>();
                int ctr = 0;

                // iterate for all the items in cell
                foreach (var gridItem in grid.colHeaders)
                {
                    // Body cells read the column definition at ctr + 1, so definition 0 never
                    // formats a body cell. ctr only advances for non-delete headers.
                    dynamic gridColumn = grid.gridColumnDefs[ctr + 1];

                    if (gridItem != "delete" && gridValue[gridItem] != null)
                    {

                        string type = gridValue[gridItem].GetType().Name;
                        var value = gridValue[gridItem];
                        string text = null;
                        if (gridColumn["type"] != null && gridColumn["filter"] != null && gridColumn["type"].ToString() == "currency")
                        {
                            string countryCode = gridColumn["filter"].ToString().ToLower();

                            // Lowercases the whole filter, then uppercases everything from index
                            // 3, so "EN-us" becomes "en-US". Substring(0, 3) throws if the filter
                            // is shorter than three characters.
                            countryCode = countryCode.Substring(0, 3) + countryCode.Substring(3).ToUpper();

                            decimal d;
                            if (decimal.TryParse(gridValue[gridItem].ToString(), out d))
                            {
                                // With the culture built from the filter, 1234.5 under "en-US"
                                // gives "$1,234.50". If parsing fails, the raw value is kept.
                                value = d.ToString("C", new CultureInfo(countryCode));
                                text = value;
                            }
                        }
                        else if (type == "String")
                        {
                            text = gridValue[gridItem];
                        }
                        else if (type == "Int32")
                        {
                            text = value.ToString();
                        }
                        else
                        {
                            // for columns holding question objects
                            if (type.Contains("Object") && value != null)
                            {
                                string questionType = value.QuestionType;
                                if (questionType.Contains("SelectList"))
                                {
                                    // we only want the selected option for selectlist
                                    value = value.SelectedValue;
                                }
                                if (questionType.Contains("Attachment"))
                                {
                                    // we only want the first one if there are multiple
                                    // also attachment the UI shows empty if there is no files, so replicate that
                                    if (value.Answer.Length > 0)
                                    {
                                        // Only the first attachment's text is shown.
                                        value = value.Answer[0].text;
                                    }
                                    else
                                    {
                                        // A single space, not an empty string, so the cell still
                                        // renders as blank like the UI does when there are no
                                        // files.
                                        value = " ";
                                    }
                                }
                            }
                        }

                        // Any string value that parses as a date is reformatted, whatever its
                        // column type. Currency cells whose raw value is a string also reach this
                        // check, with text set to the formatted amount.
                        if (type == "String" && DateTime.TryParse(text, out DateTime date))
                        {
                            // formats date based on either he culture of the user, or defined in the database
                            if (gridColumn.type == "date")
                            {
                                value = date.ToString(culture.DateTimeFormat.ShortDatePattern);
                            }
                            else
                            {
                                value = date.ToString(dateFormat);
                            }
                        }

                        gridDisplayRow.Add(new
                        {
                            name = type,
                            value = value,
                            even = (ctr % 2 == 0)
                        });
                        ctr++;
                    }
                    else
                    {
                        // empty cell for columns without a value
                        if (gridItem != "delete" && gridValue[gridItem] == null)
                        {
                            gridDisplayRow.Add(new
                            {
                                name = "String",
                                value = " ",
                                even = (ctr % 2 == 0)
                            });
                            ctr++;
                        }
                    }
                }
                _gridFormat.Add(gridDisplayRow.ToArray());
            }
            var gridFooter = grid.gridFooterValues;

            if (gridFooter != null)
            {
                List<object> footerRows = new List<object>();
                int ctr = 0;

                foreach (var footerItem in gridFooter)
                {
                    // Footer items read the definition at ctr with no offset. ctr advances for
                    // every footer item, including ones skipped for an empty name, so positions
                    // stay aligned with the footer array.
                    var gridColumn = grid.gridColumnDefs[ctr];

                    if (footerItem.name != "")
                    {
                        decimal d;

                        if (footerItem.value != null && gridColumn["type"] != null && gridColumn["filter"] != null && gridColumn["type"].ToString() == "currency")
                        {
                            string countryCode = gridColumn["filter"].ToString().ToLower();
                            countryCode = countryCode.Substring(0, 3) + countryCode.Substring(3).ToUpper();

                            if (decimal.TryParse(footerItem.value.ToString(), out d))
                            {
                                footerItem.value = d.ToString("C", new CultureInfo(countryCode));
                            }
                        }

                        // This runs after the currency formatting, so the label is prefixed to the
                        // formatted amount, e.g. "Sum: " + "$1,234.50".
                        if (footerItem.aggregationType != null)
                        {
                            footerItem.value = footerItem.aggregationType + ": " + footerItem.value;
                        }

                        footerRows.Add(new
                        {
                            value = footerItem.value
                        });
                    }
                    ctr++;
                }
                // The footer is appended as the last entry of rows. Its cells carry only value,
                // with no name or even flag.
                _gridFormat.Add(footerRows.ToArray());
            }

            grid.rows = _gridFormat.ToArray();
        }
    }
}
