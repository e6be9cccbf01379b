namespace GarvaNia.EnterpriseLibrary.SampleWebApplication.Properties
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
	internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
	{
		private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
		
		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}
		
		[global::System.Configuration.ApplicationScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
		[global::System.Configuration.DefaultSettingValueAttribute("Server=.\\SQLEXPRESS;AttachDbFilename=|DataDirectory|\\SampleDatabase.mdf;Applicatio" +
			"n Name=Enterprise Library Sample Web Application;Integrated Security=True;Transa" +
			"ction Binding=Explicit Unbind;MultipleActiveResultSets=True;Asynchronous Proces" +
			"sing=True;Connect Timeout=15")]
		public string DatabaseConnectionString
		{
			get
			{
				return ((string)(this["DatabaseConnectionString"]));
			}
		}
		
		[global::System.Configuration.ApplicationScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("30")]
		public int DatabaseCommandTimeoutSeconds
		{
			get
			{
				return ((int)(this["DatabaseCommandTimeoutSeconds"]));
			}
		}
		
		[global::System.Configuration.ApplicationScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("45")]
		public int DatabaseTransactionTimeoutSeconds
		{
			get
			{
				return ((int)(this["DatabaseTransactionTimeoutSeconds"]));
			}
		}

		[global::System.Configuration.ApplicationScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("60")]
		public int OperationTimeoutSeconds
		{
			get
			{
				return ((int)(this["OperationTimeoutSeconds"]));
			}
		}
	}
}
