/*
 * Runs the setup wizard on one window. A sidebar lists the five steps in enum order, with Mail and
 * License optional, and a main pane shows the current step. Render redraws both from the shared
 * fields whenever model.Changed fires, a step is chosen, or an action finishes. A three-second
 * timer keeps refreshing the model's checks while the window is open. The assistant, mail and
 * license forms are built once and refreshed through stored delegates, while the WeChat and owner
 * forms are rebuilt on every render. Start appears on the last step and is enabled only once
 * WeChat is ready and a key is saved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Meow.Core;

namespace Meow.App;

// The whole setup: WeChat, the reply assistant, who it may message, mail,
// and license, top to bottom, on one window with a sidebar. Each step opens
// just the form it needs. The owner is added FROM WeChat, never typed.
//
// The language setting is rebuilt rather than patched. Setup is a straight
// line, so recreating it costs the visitor nothing.
public sealed class SetupWindow : Window
{
	/// <summary>
	/// The declaration order is the wizard order. Sidebar numbering, the first-undone search in
	/// Loaded, and Back/Next (step-- and step++) all depend on it.
	/// </summary>
	internal enum Step { WeChat, Assistant, You, Mail, License }

	/// <summary>
	/// Optional steps get an empty ring instead of a number in the sidebar, and they do not count
	/// toward Ready.
	/// </summary>
	static bool Optional(Step s) => s is Step.Mail or Step.License;

	// The step titles, for the sidebar, in the visitor's language.
	string StepTitle(Step s) => s switch
	{
		Step.WeChat => Meow.Core.Language.Translate("WeChat", "微信"),
		Step.Assistant => Meow.Core.Language.Translate("Reply assistant", "回复助手"),
		Step.You => Meow.Core.Language.Translate("You", "您"),
		Step.Mail => Meow.Core.Language.Translate("Mail", "邮件"),
		_ => Meow.Core.Language.Translate("License", "序列号"),
	};

	// There is one window at most. Opening it again brings that one
	// forward, because two would poll the same WeChat twice over.
	static SetupWindow window;
	/// <summary>
	/// The shared model. Render is subscribed to its Changed event for as long as this window is
	/// open.
	/// </summary>
	readonly BotModel model;
	/// <summary>
	/// Polls model.RefreshChecks every three seconds. It is stopped in Closed so a closed window
	/// stops polling.
	/// </summary>
	readonly System.Windows.Threading.DispatcherTimer ticker;
	/// <summary>
	/// Sidebar rows, cleared and refilled by RenderSidebar on each render.
	/// </summary>
	readonly StackPanel steps = new StackPanel();
	readonly TextBlock heading = Ui.Text("", TextSize.Title, FontWeights.SemiBold, null, true), subheading = Ui.Secondary("", TextSize.Body, true);
	/// <summary>
	/// Holds the current step's form, which is swapped by Render.
	/// </summary>
	readonly ContentControl content = new ContentControl();
	readonly StackPanel footerButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
	/// <summary>
	/// Explains in the footer why Start is disabled. It is cleared at the top of each RenderFooter.
	/// </summary>
	readonly TextBlock footerNote = new TextBlock
	{
		FontSize = TextSize.Note, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right,
		VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0),
	};

	/// <summary>
	/// The provider whose key the assistant form shows. Render compares it with the settings to
	/// notice a provider change.
	/// </summary>
	ProviderInfo keyOf;
	/// <summary>
	/// True when a non-empty key is stored for keyOf. It is set false as soon as the visitor edits
	/// the key box, so an unsaved edit is never shown as saved.
	/// </summary>
	bool keySaved;
	bool testing;
	/// <summary>
	/// Null means no test has run for the current key. Otherwise it holds the text shown under the
	/// Test button.
	/// </summary>
	string testResult;
	bool checkingWeChat;
	/// <summary>
	/// A status line for the owner step. When non-empty, it takes priority over the owner count
	/// message.
	/// </summary>
	string ownerNote = "";
	bool readingOwner;
	(string Name, string WeChatId)? candidate;
	/// <summary>
	/// Only ever set to true, by RefreshMail, once the mail service reports a post.
	/// </summary>
	bool mailReported;
	/// <summary>
	/// These views are built on first show and reused. The refresh delegates are assigned while the
	/// views are built, so they stay null until then; that is why they are called with ?.Invoke.
	/// </summary>
	UIElement mailView;
	UIElement keyStep;
	Action refreshKeyStep;
	Action<ProviderInfo> showKey;
	UIElement licenseStep;
	Action refreshLicenseStep;
	/// <summary>
	/// The name card is kept across renders so the name field keeps its text and focus state.
	/// </summary>
	Border nameCard;

	/// <summary>
	/// Runs once for the type, so a single LanguageChanged handler serves every window this class
	/// opens.
	/// </summary>
	static SetupWindow()
	{
		Interface.LanguageChanged += () =>
		{
			// Nothing is rebuilt when no setup window is open.
			if (window is not { IsVisible: true }) return;
			// The model, step and position are copied before Close, because the Closed handler
			// sets window to null.
			var model = window.model;
			var step = window.step;
			var left = window.Left;
			var top = window.Top;
			window.Close();
			// window is null after Close, so Show builds a fresh window whose texts use the new
			// language. Go and the saved coordinates then put it back on the same step and spot.
			Show(model);
			window.Go(step);
			window.Left = left;
			window.Top = top;
		};
	}

	public static void Show(BotModel model)
	{
		// Reuses the open window if there is one; otherwise builds a new one.
		window ??= new SetupWindow(model);
		window.Show();
		// Show alone does not restore a minimized window, so its state is reset before Activate
		// brings it forward.
		if (window.WindowState == WindowState.Minimized)
			window.WindowState = WindowState.Normal;
		window.Activate();
	}

	/// <summary>
	/// The step whose form is shown. It starts on WeChat until Loaded moves it to the first step
	/// that is not done.
	/// </summary>
	Step step = Step.WeChat;

	internal SetupWindow(BotModel model)
	{
		this.model = model;
		keyOf = model.Settings.ProviderInfo;
		// A key counts as saved only when the stored value for the current provider is non-empty.
		keySaved = !string.IsNullOrEmpty(Secrets.ApiKey(keyOf));
		Ui.Prepare(this);
		Title = Meow.Core.Language.Translate("Set up your AI agent", "设置您的 AI 助手");
		Width = 720;
		Height = 620;
		ResizeMode = ResizeMode.CanMinimize;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		var shell = new Grid();
		// Three columns: a 210-pixel sidebar, a one-pixel rule, and the main pane taking the rest.
		shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
		shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		shell.Children.Add(Sidebar());
		var rule = new Border { Width = 1, Background = Ui.Res(BrushToken.Border) };
		Grid.SetColumn(rule, 1);
		shell.Children.Add(rule);
		var main = Main();
		Grid.SetColumn(main, 2);
		shell.Children.Add(main);
		Content = shell;

		// Any model change redraws the whole window.
		model.Changed += Render;
		// One check, not two: the timer owns it while setup is open.
		ticker = new System.Windows.Threading.DispatcherTimer
		{ Interval = TimeSpan.FromSeconds(3) };
		// Each tick awaits the refresh. Drawing the results is left to the Changed subscription
		// above.
		ticker.Tick += async (_, _) => await model.RefreshChecks();
		ticker.Start();
		Closed += (_, _) =>
		{
			ticker.Stop();
			// Unsubscribing keeps the model from calling Render on a closed window. Clearing the
			// static lets the next Show build a new one.
			model.Changed -= Render;
			window = null;
		};

		// If it is already satisfied, it is done and we should not
		// show it.
		Loaded += async (_, _) =>
		{
			// In preview mode the mail service is not asked, so Mail stays undone.
			if (!model.Preview)
				await RefreshMail();
			await model.RefreshChecks();
			// Jumps to the first step not yet done, falling back to WeChat when every step is
			// done. For example, with WeChat ready, a valid key saved and no owners yet, it lands
			// on You.
			step = Enum.GetValues<Step>().FirstOrDefault(s => !Done(s), Step.WeChat);
			Render();
		};
		// This first draw happens before Loaded, using the default WeChat step.
		Render();
	}

	/// <summary>
	/// Opens a given step. Any earlier candidate is replaced, and passing no owner clears it.
	/// </summary>
	internal void Go(Step s, (string Name, string WeChatId)? owner = null)
	{
		step = s;
		candidate = owner;
		Render();
	}

	// ---------- Layout ----------

	UIElement Sidebar()
	{
		// Brand block at the top, language picker at the bottom, and the step list filling the
		// space between them.
		var logo = new System.Windows.Controls.Image { Source = Brand.LogoAt(36, false), Width = 36, Height = 36 };
		var wordmark = Brand.WordmarkImage();
		wordmark.Margin = new Thickness(0, 3, 0, 0);
		var name = Ui.Stack(0, Ui.Secondary(Meow.Core.Language.Translate("Setting up", "正在设置"), TextSize.Note), wordmark);
		name.VerticalAlignment = VerticalAlignment.Center;
		var brand = Ui.Row(10, logo, name);
		brand.Margin = new Thickness(0, 0, 0, 22);
		var language = Ui.Row(8, Ui.Icon(Glyph.Globe, 14, null), Interface.Picker(120));
		var bottom = Ui.Stack(12, language, Ui.Secondary(Meow.Core.Language.Translate("You can change this later in Settings.", "您之后可以在设置中更改。"), TextSize.Note));
		var dock = new DockPanel { Margin = new Thickness(20), LastChildFill = true };
		DockPanel.SetDock(brand, Dock.Top);
		DockPanel.SetDock(bottom, Dock.Bottom);
		dock.Children.Add(brand);
		dock.Children.Add(bottom);
		// Added last, so with LastChildFill the step list takes the remaining height.
		dock.Children.Add(steps);
		return new Border { Background = Ui.Res(BrushToken.Sidebar), Child = dock };
	}

	UIElement Main()
	{
		var header = Ui.Stack(4, heading, subheading);
		// The heading and current form scroll together, above a fixed footer.
		var scroll = new ScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Content = Ui.Stack(18, header, content),
			Padding = new Thickness(28),
		};
		var close = Ui.Btn(Meow.Core.Language.Translate("Close", "关闭"), Close, BrushToken.Subtle);
		close.FontSize = TextSize.Body;
		close.VerticalAlignment = VerticalAlignment.Center;
		footerNote.Foreground = Ui.Res(BrushToken.Secondary);
		footerButtons.VerticalAlignment = VerticalAlignment.Center;
		// Footer layout: Close on the left, the note stretched in the middle, and Back/Next/Start
		// on the right.
		var footer = new Grid { Margin = new Thickness(20, 12, 20, 12) };
		footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid.SetColumn(footerNote, 1);
		Grid.SetColumn(footerButtons, 2);
		footer.Children.Add(close);
		footer.Children.Add(footerNote);
		footer.Children.Add(footerButtons);
		var dock = new DockPanel();
		var bottom = Ui.Stack(0, Ui.Divider(0), footer);
		DockPanel.SetDock(bottom, Dock.Bottom);
		dock.Children.Add(bottom);
		// Added last so it fills the space above the docked footer.
		dock.Children.Add(scroll);
		return dock;
	}

	bool WeChatReady => model.WeChatReady;

	/// <summary>
	/// Completion per step. Assistant also needs the provider settings to report no problem. You
	/// needs at least one owner ID. License relies on the license's own validity check.
	/// </summary>
	bool Done(Step s) => s switch
	{
		Step.WeChat => WeChatReady,
		Step.Assistant => keySaved && model.Settings.ProviderProblem == null,
		Step.You => model.Settings.OwnerWeChatIds.Count > 0,
		Step.Mail => mailReported,
		_ => model.License.IsActive,
	};

	/// <summary>
	/// Heading and Subheading fall through to License for the last step, just as StepTitle does.
	/// </summary>
	string Heading => step switch
	{
		Step.WeChat => Meow.Core.Language.Translate("Open WeChat, and sign in", "打开微信并登录"),
		Step.Assistant => Meow.Core.Language.Translate("Your reply assistant", "您的回复助手"),
		Step.You => Meow.Core.Language.Translate("Who the assistant can message", "助手可以联系的人"),
		Step.Mail => Meow.Core.Language.Translate("Sending mail", "发送邮件"),
		_ => Meow.Core.Language.Translate("License", "序列号"),
	};

	string Subheading => step switch
	{
		Step.WeChat => Meow.Core.Language.Translate("The assistant writes your replies on this computer, so WeChat has to be open and signed in.", "助手在这台电脑上撰写回复，因此微信需要保持打开并已登录。"),
		Step.Assistant => Meow.Core.Language.Translate("Choose who runs your reply assistant. Your key is saved on this computer and never put anywhere else.", "选择运行回复助手的服务。您的密钥保存在这台电脑上，不会存放到其他地方。"),
		Step.You => Meow.Core.Language.Translate("The assistant messages these people and never anyone else. Add yourself, and anyone else who should receive its messages.", "助手只会联系以下这些人，不会联系其他人。请添加您自己，以及其他应当接收助手消息的人。"),
		Step.Mail => Meow.Core.Language.Translate("Optional. Off by default, and nothing is set up until you turn it on.", "可选。默认为关闭，直到您开启之前不会进行任何设置。"),
		_ => Meow.Core.Language.Translate("Activate your key, or start a free trial.", "激活您的密钥，或开始免费试用。"),
	};

	/// <summary>
	/// The single redraw path. Every state change in this window ends by calling it.
	/// </summary>
	void Render()
	{
		// When the provider has changed, the key fields follow it.
		if (model.Settings.ProviderInfo != keyOf)
		{
			keyOf = model.Settings.ProviderInfo;
			keySaved = !string.IsNullOrEmpty(Secrets.ApiKey(keyOf));
			testResult = null;
			showKey?.Invoke(keyOf);
		}
		RenderSidebar();
		heading.Text = Heading;
		subheading.Text = Subheading;
		// WeChat and You are rebuilt on every render. The other three are built once and kept.
		content.Content = step switch
		{
			Step.WeChat => WeChatStep(),
			Step.Assistant => keyStep ??= KeyStep(),
			Step.You => OwnerStep(),
			Step.Mail => mailView ??= Card(new MailSetupView(model)),
			_ => licenseStep ??= LicenseStep(),
		};
		// These steps are built once, so their state is refreshed each
		// time they are shown.
		if (step == Step.Assistant) refreshKeyStep?.Invoke();
		// Re-applies the current state to the cached assistant and license forms, which would
		// otherwise show what they held when first built.
		if (step == Step.License) refreshLicenseStep?.Invoke();
		RenderFooter();
	}

	// ---------- Sidebar ----------

	void RenderSidebar()
	{
		// Rebuilt from scratch so ticks and highlighting follow Done and the current step.
		steps.Children.Clear();
		var number = 0;
		foreach (var s in Enum.GetValues<Step>())
		{
			number++;
			var done = Done(s);
			var index = number;
			var target = s;
			// A done step gets a tick. An undone required step gets a ring holding its number. An
			// undone optional step gets an empty ring.
			UIElement badge = !done
				? new Border
				{
					Width = 15, Height = 15, CornerRadius = new CornerRadius(7.5),
					BorderBrush = Ui.Res(BrushToken.Secondary), BorderThickness = new Thickness(1.2),
					Child = Optional(s)
						? null
						: new TextBlock
						{
							Text = index.ToString(Ui.English), FontSize = 9, FontWeight = FontWeights.SemiBold,
							Foreground = Ui.Res(BrushToken.Secondary),
							HorizontalAlignment = HorizontalAlignment.Center,
							VerticalAlignment = VerticalAlignment.Center,
						},
				}
				// A row is only ticked once it is DONE. One that is
				// not keeps its number, and an optional one an empty
				// ring.
				: Ui.Icon(Glyph.Check, 15, Brand.Accent);
			// The empty ring of an undone optional step is drawn in translucent black instead of
			// the secondary brush.
			if (!done && Optional(s)) ((Border)badge).BorderBrush = new SolidColorBrush(Color.FromArgb(0x70, 0, 0, 0));

			var title = Ui.Text(StepTitle(s), TextSize.Body, step == s ? FontWeights.SemiBold : FontWeights.Normal);
			var row = Ui.Row(10, badge, title);
			if (Optional(s))
				row.Children.Add(new TextBlock
				{
					Text = Meow.Core.Language.Translate("optional", "可选"), FontSize = TextSize.Note, Foreground = Ui.Res(BrushToken.Grayish),
					Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
				});
			// The current step's row gets the raised background, and clicking any row jumps
			// straight to that step.
			var item = new Button
			{
				Style = Ui.StyleOf(BrushToken.LoweredBackground),
				Content = row,
				Padding = new Thickness(10, 7, 10, 7),
				Background = step == s ? Ui.Res(BrushToken.RaisedBackground) : Brushes.Transparent,
			};
			item.Click += (_, _) =>
			{
				step = target;
				Render();
			};
			steps.Children.Add(item);
		}
	}

	// ---------- WeChat ----------

	UIElement WeChatStep()
	{
		// A null check means no result has come back yet, so only a waiting line is shown.
		var check = model.WeChat;
		var card = new StackPanel();
		if (check == null)
			card.Children.Add(Ui.Secondary(Meow.Core.Language.Translate("Checking WeChat…", "正在检查微信…"), TextSize.Note));
		else
		{
			// Running shows the version when one was read. Otherwise it shows "Open and signed
			// in".
			card.Children.Add(StatusRow(Meow.Core.Language.Translate("WeChat", "微信"), check.Running
				? string.IsNullOrEmpty(check.Version)
					? Meow.Core.Language.Translate("Open and signed in", "已打开并登录")
					: Meow.Core.Language.Translate("Version " + check.Version, "版本 " + check.Version)
				: Meow.Core.Language.Translate("Not open", "未打开"), check.Running));
			// The sign-in and window rows appear only when WeChat is running.
			if (check.Running)
			{
				card.Children.Add(Ui.Divider(10));
				// The QR sign-in screen counts as running: WeChat
				// is open, it just needs a sign-in.
				card.Children.Add(StatusRow(Meow.Core.Language.Translate("Signed in", "已登录"),
					check.LoggedIn ? Meow.Core.Language.Translate("Yes", "是") : Meow.Core.Language.Translate("Not yet, scan the code", "尚未，请扫描二维码"), check.LoggedIn));
				card.Children.Add(Ui.Divider(10));
				card.Children.Add(StatusRow(Meow.Core.Language.Translate("WeChat window", "微信窗口"), check.WindowFound
					? Meow.Core.Language.Translate("Can be read", "可以读取")
					: Meow.Core.Language.Translate("Open a chat so it can be read", "请打开一个聊天以便读取"), check.WindowFound));
			}
			card.Children.Add(Ui.Divider(10));
			card.Children.Add(StatusRow(Meow.Core.Language.Translate("Filesystem access", "文件系统访问"), model.HasWeChatFiles
				? Meow.Core.Language.Translate("Allowed", "已允许")
				: Meow.Core.Language.Translate("Click Allow on the prompt", "请在弹窗中点击"), model.HasWeChatFiles));
		}

		// Because the form is rebuilt on each render, the two Render calls swap this button to its
		// disabled "Checking…" state and back.
		var recheck = Ui.Btn(checkingWeChat ? Meow.Core.Language.Translate("Checking…", "检查中…") : Meow.Core.Language.Translate("Check again", "再次检查"), async () =>
		{
			checkingWeChat = true;
			Render();
			await model.RefreshChecks();
			checkingWeChat = false;
			Render();
		});
		recheck.IsEnabled = !checkingWeChat;
		return Ui.Stack(12,
			Card(card),
			recheck.WithAlignment(HorizontalAlignment.Left),
			Ui.Note(Meow.Core.Language.Translate("WeChat has to stay open while the assistant is working. You can close it to start again. Messages that arrive while it is closed wait until it opens.", "助手工作时微信需要保持打开。您可以关闭微信以重新开始。微信关闭期间收到的消息会等到微信重新打开后再处理。")));
	}

	// ---------- Reply assistant ----------

	UIElement KeyStep()
	{
		// The provider list comes from Providers.All. Each item's Tag holds the provider ID.
		var providers = Ui.Combo(260);
		foreach (var p in Providers.All)
			providers.Items.Add(Ui.Choice(p.Label, p.Id));
		var chooseLabel = Ui.Text(Meow.Core.Language.Translate("Provider", "服务商"), TextSize.Body);
		var pitch = Ui.Note("");
		// The URL and model fields write to settings only when the value actually changes.
		var url = Ui.Field(model.Settings.CustomBaseUrl, Meow.Core.Language.Translate("https://host/v1/chat/completions", "https://host/v1/chat/completions"),
			v => { if (v != model.Settings.CustomBaseUrl) model.Update(s => s.CustomBaseUrl = v); });
		var modelId = Ui.Field(model.Settings.Model, Meow.Core.Language.Translate("vendor/model-name", "vendor/model-name"),
			v => { if (v != model.Settings.Model) model.Update(s => s.Model = v); });
		var help = Ui.Text("", TextSize.Body, null, null, true);
		var getKey = Ui.Btn(Meow.Core.Language.Translate("Get your key", "获取密钥"), () => Ui.Open(Website.KeyGuide(model.Settings.ProviderInfo)));
		getKey.HorizontalAlignment = HorizontalAlignment.Left;
		// Set while refreshKeyStep selects the current provider, so that programmatic selection is
		// not handled as a choice.
		var updating = false;
		providers.SelectionChanged += (_, _) =>
		{
			// Ignores programmatic changes, non-string tags, and a reselection of the current
			// provider.
			if (updating || providers.SelectedItem is not ComboBoxItem { Tag: string id } || id == model.Settings.ProviderInfo.Id)
				return;
			var chosen = Providers.Get(id);
			// Choosing a provider also resets the model to that provider's default.
			model.Update(s => { s.Provider = chosen.Id; s.Model = chosen.DefaultModel; });
		};
		var box = Ui.Secret(Secrets.ApiKey(keyOf) ?? "", () => keyOf.KeyPrompt);
		var loading = false;
		// Assigned here so Render can refill the box when the provider changes, even while another
		// step is shown.
		showKey = provider =>
		{
			// This fires while the box is being filled, including
			// filling it with the empty string. That must not be
			// read as the visitor taking their key out again.
			loading = true;
			Ui.SetSecret(box, Secrets.ApiKey(provider) ?? "", provider.KeyPrompt);
			loading = false;
		};
		// Stores the trimmed key under keyOf and marks it saved. An empty or all-space box does
		// nothing.
		void Save()
		{
			// A stray space pasted with a key would otherwise fail
			// as an authentication error nobody could explain.
			var pasted = box.Password.Trim();
			if (pasted.Length == 0) return;
			Secrets.SetApiKey(keyOf, pasted);
			model.SecretsChanged();
			keySaved = true;
			testResult = null;
			Render();
		}
		var save = Ui.Btn(Meow.Core.Language.Translate("Save key", "保存密钥"), Save);
		// Enter saves the key, the same as the button.
		box.KeyDown += (_, e) =>
		{
			if (e.Key == System.Windows.Input.Key.Enter) { Save(); e.Handled = true; }
		};
		box.PasswordChanged += (_, _) =>
		{
			// Setting the box from outside raises this too, and
			// that must not be read as the visitor editing a key
			// that is already saved.
			if (loading) return;
			// Any edit by the visitor unmarks the key until it is saved again, which also hides
			// the test row.
			keySaved = false;
			Render();
		};

		var saved = Ui.Row(6, Ui.Icon(Glyph.Check, 12, Brand.Accent), Ui.Text(Meow.Core.Language.Translate("Saved on this computer", "已保存到这台电脑"), TextSize.Note, color: Brand.Accent));
		// A null result from CheckAssistant counts as success and shows "It answered."; any other
		// string is shown as the problem.
		var test = Ui.Btn(Meow.Core.Language.Translate("Test it", "测试一下"), async () =>
		{
			testing = true;
			Render();
			testResult = await model.CheckAssistant() ?? Meow.Core.Language.Translate("It answered.", "它已经回答了。");
			testing = false;
			Render();
		}, WindowsTemplates.Primary);
		var testRow = Ui.Row(10, Numbered(3, Meow.Core.Language.Translate("Check that it works", "检查它是否正常工作")), test);
		var result = Ui.Note("");
		// So the page, the fields, and the key box cannot come
		// apart: one function draws all of them.
		refreshKeyStep = () =>
		{
			var p = keyOf;
			updating = true;
			// Selects the item whose Tag matches keyOf, with updating set so SelectionChanged
			// returns early.
			providers.SelectedItem = providers.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == p.Id);
			updating = false;
			pitch.Text = ProviderText.Pitch(p);
			// The URL and model fields apply only to the custom provider.
			url.Visibility = modelId.Visibility = p == Providers.Custom ? Visibility.Visible : Visibility.Collapsed;
			// Fields that have keyboard focus are left alone, so a render arriving while the
			// visitor types does not overwrite their text.
			if (!url.IsKeyboardFocused && url.Text != model.Settings.CustomBaseUrl) url.Text = model.Settings.CustomBaseUrl;
			if (!modelId.IsKeyboardFocused && modelId.Text != model.Settings.Model) modelId.Text = model.Settings.Model;
			help.Text = ProviderText.GetKey(p);
			save.Content = keySaved ? Meow.Core.Language.Translate("Saved ✓", "已保存 ✓") : Meow.Core.Language.Translate("Save key", "保存密钥");
			// Save stays disabled until the box holds a non-space character.
			save.IsEnabled = box.Password.Trim().Length > 0;
			saved.Visibility = testRow.Visibility = keySaved ? Visibility.Visible : Visibility.Collapsed;
			test.Content = testing ? Meow.Core.Language.Translate("Checking…", "检查中…") : Meow.Core.Language.Translate("Test it", "测试一下");
			// Testing is possible only while the reply service is running and no test is under
			// way.
			test.IsEnabled = !testing && model.ServiceState == ReplyService.State.Running;
			result.Text = testResult ?? "";
			// The result line shows only for a saved key that has been tested.
			result.Visibility = keySaved && testResult != null ? Visibility.Visible : Visibility.Collapsed;
		};

		return Ui.Stack(12,
			Card(Ui.Stack(10,
				Ui.Leading(chooseLabel, providers, 10),
				pitch,
				url,
				modelId)),
			Card(Ui.Stack(10,
				Numbered(1, help),
				getKey,
				Numbered(2, Meow.Core.Language.Translate("Paste your key. It is kept on this computer, and never put anywhere else.", "粘贴您的密钥。密钥保存在这台电脑上，不会存放到其他地方。")),
				Ui.FieldWithButton(box, save),
				saved,
				testRow,
				result)));
	}

	// ---------- Activation ----------

	UIElement LicenseStep()
	{
		// Built once. The message, row and entry are refreshed through refreshLicenseStep.
		var license = model.License;
		string message = null;
		var row = new ContentControl();
		var input = new System.Windows.Controls.TextBox();
		Ui.Placeholder(input, "meow_… or MEOW-… (only needed to activate, not for login)");
		// The button's own action is empty. Clicking runs Activate through the Click handler
		// below.
		var activate = Ui.Btn(Meow.Core.Language.Translate("Activate key", "激活密钥"), () => { });
		activate.Click += (_, _) => _ = Activate();
		var entry = Ui.FieldWithButton(input, activate);
		var note = Ui.Note("");
		// Activation is allowed only when the text is not blank and no verification is running.
		void UpdateActivate() => activate.IsEnabled = !license.InFlight && input.Text.Trim().Length > 0;
		input.KeyDown += (_, e) =>
		{
			if (e.Key == System.Windows.Input.Key.Enter) { _ = Activate(); e.Handled = true; }
		};
		input.TextChanged += (_, _) => UpdateActivate();
		// Guarded by the button's enabled state, so Enter on an empty field or during verification
		// does nothing. A null result means success and clears the input.
		async Task Activate()
		{
			if (!activate.IsEnabled) return;
			message = await license.ConnectAsync(input.Text);
			if (message == null) input.Text = "";
			Render();
		}
		var plans = Ui.Btn(Meow.Core.Language.Translate("See plans", "查看方案"), () => Ui.Open(Website.Pricing));
		var forHelp = Ui.Secondary(Meow.Core.Language.Translate("For a one month, one year, or lifetime key.", "获取一个月、一年或终身密钥。"), TextSize.Note);
		// With a key present, the status row replaces the input. Both sit in the same grid cell,
		// and only one is visible at a time.
		refreshLicenseStep = () =>
		{
			var active = license.ServerUrl != null;
			row.Content = active
				? StatusRow(Meow.Core.Language.Translate("License", "序列号"), license.Summary, license.IsActive)
				: null;
			row.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
			entry.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
			activate.Content = license.InFlight ? Meow.Core.Language.Translate("Verifying…", "验证中…") : Meow.Core.Language.Translate("Activate key", "激活密钥");
			UpdateActivate();
			// Shows the activation message first, then the license problem, then its notice, and
			// hides the line when all three are null.
			var shown = message ?? license.Error ?? license.Notice;
			note.Text = shown ?? "";
			note.Visibility = shown == null ? Visibility.Collapsed : Visibility.Visible;
		};
		return Ui.Stack(12,
			Card(Ui.Stack(10, new Grid { Children = { row, entry } }, note)),
			Ui.Beside(plans, forHelp, 10));
	}

	// ---------- You ----------

	UIElement OwnerStep()
	{
		// The name card is built once, on the first visit to this step.
		if (nameCard == null)
		{
			var nameField = Ui.Field(model.Settings.OwnerName, Meow.Core.Language.Translate("Me", "Me"), v => model.Update(s => s.OwnerName = v));
			nameField.Width = 260;
			nameCard = Card(Ui.Leading(
				Ui.Text(Meow.Core.Language.Translate("Your name", "您的姓名"), TextSize.Body, null, null, true),
				nameField,
				10));
		}
		// WPF allows an element only one parent, so the card is detached from the previous
		// render's panel before it is placed again.
		if (nameCard.Parent is Panel parent) parent.Children.Remove(nameCard);

		var you = new StackPanel();
		you.Children.Add(Numbered(1, Meow.Core.Language.Translate("Press Ctrl+A, then Ctrl+C. Anywhere on your computer works.", "按 Ctrl+A，然后按 Ctrl+C。电脑上的任意位置都可以。")));
		you.Children.Add(Numbered(2, Meow.Core.Language.Translate("Bring WeChat back to the front.", "把微信带回到前台。")));
		var add = Ui.Btn(readingOwner ? Meow.Core.Language.Translate("Reading WeChat…", "正在读取微信…") : Meow.Core.Language.Translate("Read from WeChat", "从微信读取"), () => AddOwner(), WindowsTemplates.Primary);
		// Reading is blocked while the bot runs, as the note below explains, and while a read is
		// under way.
		add.IsEnabled = !readingOwner && !model.IsRunning;
		var addRow = Ui.Row(10, Numbered(3, Meow.Core.Language.Translate("Click it, and an add window appears below with everyone in your WeChat list.", "点击它，下方会出现一个添加窗口，列出您微信列表中的所有人。")), add);
		if (model.IsRunning)
			addRow.Children.Add(new TextBlock
			{
				Text = Meow.Core.Language.Translate("Stop the bot first: it briefly opens its own chats.", "请先停止机器人：它会短暂打开自己的聊天。"), FontSize = TextSize.Note, Foreground = Ui.Res(BrushToken.Secondary),
				Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
			});
		you.Children.Add(addRow);

		// A found chat asks for confirmation. "Yes" stores the ID if it is new and clears the
		// prompt, while "Add" also stores it and reports it.
		if (candidate is { } c)
		{
			you.Children.Add(Ui.Divider(10));
			var line = Ui.Text(Meow.Core.Language.Translate("We found " + c.Name + ". Is this right?", "我们找到了 " + c.Name + "。这是正确的吗？"), TextSize.Body, null, null, true);
			var yes = Ui.Btn(Meow.Core.Language.Translate("Yes, that's me", "是的，就是我"), () =>
			{
				if (!model.Settings.IsOwner(c.WeChatId))
					model.Update(s => s.OwnerWeChatIds.Add(c.WeChatId));
				candidate = null;
				ownerNote = "";
				Render();
			}, WindowsTemplates.Primary);
			var addCandidate = Ui.Btn(Meow.Core.Language.Translate("Add", "添加"), () =>
			{
				if (!model.Settings.IsOwner(c.WeChatId))
					model.Update(s => s.OwnerWeChatIds.Add(c.WeChatId));
				ownerNote = Meow.Core.Language.Translate(c.Name + " can message the assistant now.", c.Name + " 现在可以联系助手了。");
				candidate = null;
				Render();
			}, BrushToken.Accent, true);
			you.Children.Add(Ui.Leading(line, Ui.Row(6, yes, addCandidate), 10));
		}

		var count = model.Settings.OwnerWeChatIds.Count;
		// The note prefers the last action's message, then the owner count (for example "2 chats
		// ready."), then the default hint.
		var note = ownerNote.Length > 0 ? ownerNote
			: count > 0
				? Meow.Core.Language.Translate(count + " chats ready.", count + " 个聊天准备就绪。")
				: Meow.Core.Language.Translate("There is nothing to type here. Your reply assistant can message a chat, and it is always signed in.", "此处无需输入任何内容。您的回复助手可以联系聊天，且它始终保持登录。");

		// Space the rows apart, leaving any that set their own top
		// margin.
		foreach (var child in you.Children.OfType<FrameworkElement>()
			.Where(child => you.Children.IndexOf(child) > 0 && child.Margin.Top == 0))
			child.Margin = new Thickness(0, 10, 0, 0);
		return Ui.Stack(12,
			nameCard,
			Card(you),
			Ui.Note(note));
	}

	// The chat open in WeChat is offered as a candidate, and only added
	// once the visitor confirms it.
	async Task AddOwner()
	{
		readingOwner = true;
		Render();
		try
		{
			var wechat = new WeChatUia();
			var chat = await wechat.OpenChatName();
			if (string.IsNullOrEmpty(chat))
			{
				ownerNote = Meow.Core.Language.Translate("Open the chat in WeChat first.", "请先在微信中打开该聊天。");
				return;
			}
			var id = await wechat.WeChatId(chat);
			if (id == null)
			{
				ownerNote = Meow.Core.Language.Translate("Could not read the WeChat ID of " + chat + ".", "无法读取 " + chat + " 的微信号。");
				return;
			}
			// An ID already on the list is reported rather than offered again.
			if (model.Settings.IsOwner(id))
			{
				ownerNote = Meow.Core.Language.Translate(chat + " is already on the list.", chat + " 已在列表中。");
				return;
			}
			candidate = (chat, id);
			ownerNote = "";
		}
		catch (Exception e)
		{
			// WeChatException messages are shown as they are. Any other error is prefixed with
			// "Could not read WeChat".
			ownerNote = e is WeChatException ? e.Message : Meow.Core.Language.Translate("Could not read WeChat: " + e.Message, "无法读取微信：" + e.Message);
		}
		finally
		{
			readingOwner = false;
			Render();
			// Brings this window back to the front after the visitor switched to WeChat.
			Activate();
		}
	}

	// Mail counts as done once a notice has been posted. If its state
	// cannot be read, the step simply stays open.
	async Task RefreshMail()
	{
		// Asks the reply service for mail notices. A recorded last post marks Mail done.
		try
		{
			var notices = await new ReplyClient(model.Service.BaseUrl, model.Service.Token).MailNotices();
			if (notices.Item2.LastPostAt != null)
				mailReported = true;
		}
		catch
		{
		}
	}

	// ---------- Footer ----------

	bool Ready => WeChatReady && Done(Step.Assistant);

	void RenderFooter()
	{
		footerButtons.Children.Clear();
		footerNote.Text = "";
		var order = Enum.GetValues<Step>();
		// Back is hidden on the first step. Next shows on every step but the last, where Start
		// takes its place.
		if (step != order.First())
		{
			var back = Ui.Btn(Meow.Core.Language.Translate("Back", "上一步"), () =>
			{
				step--;
				Render();
			});
			back.Margin = new Thickness(0, 0, 8, 0);
			footerButtons.Children.Add(back);
		}
		if (step != order.Last())
		{
			var next = Ui.Btn(Meow.Core.Language.Translate("Next", "下一步"), () =>
			{
				step++;
				Render();
			}, BrushToken.Accent);
			next.IsDefault = true;
			footerButtons.Children.Add(next);
		}
		else
		{
			// Start saves Live as false, starts the model, records that setup is done, closes the
			// window, and then announces from the tray.
			var finish = Ui.Btn(Meow.Core.Language.Translate("Start", "开始"), () =>
			{
				model.Update(s => s.Live = false);
				model.Start(true);
				AppState.SetupDone = true;
				Close();
				App.Tray?.Announce(Meow.Core.Language.Translate("Your assistant is on", "您的助手已开启"), Meow.Core.Language.Translate("It replies while WeChat is open.", "微信打开时它会自动回复。"));
				App.Tray?.ShowMenu();
			}, BrushToken.Accent);
			finish.IsDefault = true;
			// The tooltip still shows while the button is disabled, explaining what is missing.
			finish.IsEnabled = Ready;
			finish.ToolTip = Ready
				? Meow.Core.Language.Translate("Start replying to your WeChat messages.", "开始回复您的微信消息。")
				: Meow.Core.Language.Translate("Finish the required steps first.", "请先完成必需的步骤。");
			ToolTipService.SetShowOnDisabled(finish, true);
			if (!Ready)
			{
				// Lists the unmet requirements in order. With both missing, the note reads "First
				// open and sign in to WeChat and save a key for the assistant."
				var missing = string.Join(Meow.Core.Language.Translate(" and ", "并"), new[]
				{
					WeChatReady ? null : Meow.Core.Language.Translate("open and sign in to WeChat", "打开并登录微信"),
					Done(Step.Assistant) ? null : Meow.Core.Language.Translate("save a key for the assistant", "保存助手的密钥"),
				}.Where(x => x != null));
				footerNote.Text = Meow.Core.Language.Translate("First " + missing + ".", "请先" + missing);
			}
			footerButtons.Children.Add(finish);
		}
		// Every footer button gets the same padding, whichever of them were added.
		foreach (var button in footerButtons.Children.OfType<Button>())
			button.Padding = new Thickness(16, 6, 16, 6);
	}

	// ---------- Parts ----------

	static Border Card(UIElement content) => Ui.Card(content, 14, 10);

	static UIElement StatusRow(string title, string detail, bool ok)
	{
		// A passed check gets the accent tick. Any other state gets the empty ring.
		UIElement mark = ok ? Ui.Icon(Glyph.Check, 16, Brand.Accent) : new Ellipse16();
		var text = Ui.Stack(1, Ui.Text(title, TextSize.Body, FontWeights.Medium), Ui.Secondary(detail, TextSize.Note));
		return Ui.Beside(mark, text, 10);
	}

	static UIElement Numbered(int n, string text) => Numbered(n, Ui.Text(text, TextSize.Body, null, null, true));

	/// <summary>
	/// Puts the step number beside the body text, aligned to its first line, with the body pinned
	/// to the top.
	/// </summary>
	static UIElement Numbered(int n, TextBlock body)
	{
		var number = Ui.Text(n.ToString(Ui.English), TextSize.Body, FontWeights.SemiBold, Ui.Res(BrushToken.Secondary));
		Ui.OnFirstLine(number, Ui.LineHeight(14), body.FontSize);
		body.VerticalAlignment = VerticalAlignment.Top;
		return Ui.Beside(number, body, 8);
	}

	// The empty ring beside a check that has not passed yet.
	sealed class Ellipse16 : Border
	{
		/// <summary>
		/// A 16-pixel square with an 8-pixel corner radius, which draws a full circle.
		/// </summary>
		public Ellipse16()
		{
			Width = 16;
			Height = 16;
			CornerRadius = new CornerRadius(8);
			BorderBrush = Ui.Res(BrushToken.Secondary);
			BorderThickness = new Thickness(1.3);
			VerticalAlignment = VerticalAlignment.Center;
		}
	}
}
