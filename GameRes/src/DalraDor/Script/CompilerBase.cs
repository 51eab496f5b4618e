namespace DalraDor.Script
{
	/// <summary>
	/// Base for compilers. Errors are prefixed with the source file and line of the current
	/// position in the included text.
	/// </summary>
	public abstract class CompilerBase : ErrorMessage
	{
		// ソースファイル
		protected IncludedSourceText SourceText;
		// ソースファイルの拡張子
		protected string SourceFileExtension = ".txt";

		// コンストラクタ
		public CompilerBase()
		{
			ClearError();
		}

		// エラーメッセージを追加（オーバーライド）
		public override void AddError(string message)
		{
			string fileName = null;
			int lineNumber = 0;

			if (SourceText != null)
			{
				// At the end position there is no current file, and the message stands alone.
				fileName = SourceText.CurrentTextFile?.FileName;
				// The stored line is zero-based; messages show it one-based.
				lineNumber = SourceText.CurrentSourceTextLine + 1;
			}

			if (fileName != null)
			{
				// File names are kept without the extension, so the source extension is added here
				// for the message.
				fileName += SourceFileExtension;
				var errorMessage = string.Format("{0}({1}) : {2}", fileName, lineNumber, message);
				Errors.Add(errorMessage);
			}
			else
			{
				Errors.Add(message);
			}
		}
	}
}
