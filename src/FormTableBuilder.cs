using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace BraleTo.SharePoint.WebParts.MeetingPlanner
{
	/// <summary>
	/// Use this builder to quickly construct a typical inputform - layout table
	/// with your desired layout elements.
	/// </summary>
	public class FormTableBuilder
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="FormTableBuilder" /> class.
		/// </summary>
		public FormTableBuilder()
			: this(null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FormTableBuilder" /> class.
		/// </summary>
		/// <param name="extraCssClass">Extra Css class for the table</param>
		public FormTableBuilder(string extraCssClass)
		{
            // The base class is always "ms-formtable". An extra class is appended after a space,
            // so "wide" gives "ms-formtable wide". Null or empty adds nothing.
            _FormTable = new Table() { CssClass = "ms-formtable" };
			if (!String.IsNullOrEmpty(extraCssClass))
				FormTable.CssClass += " " + extraCssClass;

		} 
		#endregion

		#region Public Methods
		/// <summary>
		/// Adds a row to the table.
		/// </summary>
		/// <param name="labelText">The label text that will be shown in the form's leftmost column.</param>
		/// <param name="formFields">The form fields for the row.</param>
		/// <returns>The FormTableBuilder instance for Fluent - style method chaining.</returns>
		public FormTableBuilder AddRow(string labelText, params Control[] formFields)
		{
			// Each call appends exactly one row, label cell first and then input cell, so rows
			// render in call order. Returning this allows chained calls.
			TableRow row = new TableRow();
			row.Cells.Add(CreateFormLabelCell(labelText));
			row.Cells.Add(CreateFormInputCell(formFields));
            FormTable.Rows.Add(row);
			return this;
		}

		/// <summary>
		/// Creates a form label task.
		/// </summary>
		/// <param name="text">The contents of the form label</param>
		/// <returns>The corresponding TableCell</returns>
		public static TableCell CreateFormLabelCell(string text)
		{
			// The label column is fixed at 190 px and does not wrap. The nobr element below also
			// keeps the label text on one line.
			TableCell cell = new TableCell() { CssClass = "ms-formlabel", VerticalAlign = VerticalAlign.Top, Wrap = false, Width = System.Web.UI.WebControls.Unit.Pixel(190) };
			HtmlGenericControl h3 = new HtmlGenericControl("h3");
			h3.Attributes["class"] = "ms-standardheader";
			HtmlGenericControl n = new HtmlGenericControl("nobr");
			h3.Controls.Add(n);
			n.Controls.Add(new LiteralControl(text));
			cell.Controls.Add(h3);
			return cell;
		}

		/// <summary>
		/// Creates a form input cell.
		/// </summary>
		/// <param name="inputs">The inputs for the cell.</param>
		/// <returns></returns>
		public static TableCell CreateFormInputCell(params Control[] inputs)
		{
			TableCell cell = new TableCell() { CssClass = "ms-formbody" };
			HtmlGenericControl span = new HtmlGenericControl("span");
			cell.Controls.Add(span);
			// Inputs go into a single span in the order given. An empty array yields an empty
			// span, and an explicit null array throws here.
			foreach (Control c in inputs)
			{
				span.Controls.Add(c);
			}
			return cell;
		}

		#endregion

		#region Private members
        private Table _FormTable;
		/// <summary>
		/// Gets the form table.
		/// </summary>
		public Table FormTable
		{
            get { return _FormTable; }
		}
		#endregion

	}
}
