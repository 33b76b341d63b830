/*
 * Looks up one user's stored picture by the UserId request value and writes it to the response as
 * a JPEG scaled to fit within 250 by 250. The picture comes from the Image1 column, or from
 * another column named by the COLUMN request value. When the user has no row or the column is
 * null, the page streams images\BlankProfile.jpg unchanged instead.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace RalteNex.OnlineDirectory
{
	/// <summary>
	/// Writes a user's profile photo to the response.
	/// </summary>
	public class ImageGenerator : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				string query = "SELECT dsfd.Image1 AS Image FROM DSearchableFieldData AS dsfd INNER JOIN DUser AS du ON dsfd.UserId = du.Id WHERE (du.Id = @UserId)";
				// COLUMN replaces Image1 only when it is non-empty and made only of letters,
				// digits and underscores; any other value leaves the default query in place.
				if(	Request["COLUMN"] != "" && Request["COLUMN"] != null && Regex.IsMatch(Request["COLUMN"], "^[A-Za-z0-9_]+$"))
				{
					query = "SELECT dsfd." + Request["COLUMN"] +
						" AS Image FROM DSearchableFieldData AS dsfd INNER JOIN DUser AS du ON dsfd.UserId = du.Id WHERE (du.Id = @UserId)";
				}
				RalteNex.Broker broker = new RalteNex.Broker();
				SqlParameter[] Params = new SqlParameter[1];
				Params[0] = new SqlParameter("@UserId",SqlDbType.Int);
				// The request string is put into an Int parameter, so it is converted to a number
				// when the command runs.
				Params[0].Value = Request["UserId"];
				DataSet photoData = broker.ReturnDataSet(query,Params);

				if(photoData.Tables[0].Rows.Count != 0)
				{
					// A row with a null picture gets the same fallback as a user with no row.
					if (!System.DBNull.Value.Equals(photoData.Tables[0].Rows[0].ItemArray[0]))
					{
						Response.ContentType = "image/jpeg";
						// The content type is set before ResizeImage writes the bytes, and every
						// stored picture is re-encoded as JPEG whatever its original format.
						ResizeImage((System.Byte[])photoData.Tables[0].Rows[0].ItemArray[0],250,250,true);
					}
					else
					{
						UseDefaultImage();
					}
				}
				else
				{
					UseDefaultImage();
				}
			}
			catch(Exception ex)
			{
				ExceptionHandler err = new ExceptionHandler();
				err.Reason = ex.Message;
				throw;
			}
		}

		private void UseDefaultImage()
		{
			string strFilePath = Request.PhysicalApplicationPath;
			// Opening and closing the file first makes a missing file throw here, before any
			// header is set.
			System.IO.FileStream fs= System.IO.File.OpenRead(strFilePath+"images\\BlankProfile.jpg");
			fs.Close();
			Response.ContentType = "image/jpeg";				
			Response.WriteFile(strFilePath+"images\\BlankProfile.jpg");
			// Response.End ends the request by raising ThreadAbortException, which passes through
			// the catch in Page_Load and is rethrown there.
			Response.End();
		}

		/// <summary>
		/// Resize the image that is passed in
		/// </summary>
		/// <param name="input"></param>
		/// <param name="NewWidth"></param>
		/// <param name="MaxHeight"></param>
		/// <param name="OnlyResizeIfWider"></param>
		public void ResizeImage(Byte[] input, int NewWidth, int MaxHeight, bool OnlyResizeIfWider)
		{
			MemoryStream ms = new MemoryStream(input);
			System.Drawing.Image FullsizeImage = System.Drawing.Image.FromStream(ms);

			// The two 180-degree turns together leave the pixels as they were.
			FullsizeImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
			FullsizeImage.RotateFlip(RotateFlipType.Rotate180FlipNone);

			if (OnlyResizeIfWider)
			{
				if (FullsizeImage.Width <= NewWidth)
				{
					NewWidth = FullsizeImage.Width;
				}
			}

			// Integer division truncates. A 500x400 picture gives 400*250/500 = 200, within 250,
			// so it becomes 250x200. A 300x600 picture gives 500, so the height branch makes it
			// 300*250/600 = 125 wide and 250 high.
			int NewHeight = FullsizeImage.Height * NewWidth / FullsizeImage.Width;
			if (NewHeight > MaxHeight)
			{
				// Resize with height instead
				NewWidth = FullsizeImage.Width * MaxHeight / FullsizeImage.Height;
				NewHeight = MaxHeight;
			}

			System.Drawing.Image NewImage = FullsizeImage.GetThumbnailImage(NewWidth, NewHeight, null, IntPtr.Zero);

			// Release the original image
			FullsizeImage.Dispose();

			// Save resized picture
			MemoryStream output = new MemoryStream();
			NewImage.Save(output, ImageFormat.Jpeg);
			Response.BinaryWrite(output.ToArray());
			NewImage.Dispose();
			output.Dispose();
			ms.Dispose();
		}
	}
}
