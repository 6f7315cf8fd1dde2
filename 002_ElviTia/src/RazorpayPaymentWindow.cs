/*
 * Shows the available credit packs as priced cards in a window and starts a checkout when one is
 * chosen. Each card's button runs Purchase, which disables every button, gets a payment link from
 * the checkout delegate and passes it to the browser delegate. When no checkout delegate is given,
 * the window is in integrated mode: it asks the user to sign in first and opens links through
 * OpenIntegrated. That method polls the account balance and closes both windows once the payment
 * browser reports a verified payment. A plan passed to the constructor is purchased automatically
 * the first time the window loads.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ElviTia.Commercial;

namespace ElviTia;

public sealed class RazorpayPaymentWindow : Window
{
    /// <summary>
    /// Footer lines that stay collapsed until the first Purchase makes them visible.
    /// </summary>
    private readonly TextBlock status, selection;
    /// <summary>
    /// Holds every card's Choose button so Purchase can disable them all while one checkout is in
    /// progress.
    /// </summary>
    private readonly List<Button> purchaseButtons = [];
    /// <summary>
    /// True only when the constructor got no checkout delegate; it gates the sign-in hint, the
    /// account check and the status polling.
    /// </summary>
    private readonly bool integrated;
    private readonly Func<CreditPlan, Task<string>> checkout;
    private readonly Action<string> openBrowser;
    /// <summary>
    /// Stays null until Purchase runs for the first time.
    /// </summary>
    public CreditPlan SelectedPlan { get; private set; } = null!;

    private static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
    private static TextBlock Text(string text, double size, string color) => new() { Text = text, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap };
    private static Border Pill(string text, string bg, string fg) => new()
    {
        Background = Brush(bg), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left,
        Padding = new Thickness(10, 5, 10, 5), Child = Text(text, 11, fg)
    };
    public RazorpayPaymentWindow(Func<CreditPlan,Task<string>>? checkout=null,Action<string>? openBrowser=null,CreditPlan? initialPlan=null)
    {
        // A given initialPlan must match exactly one catalog plan by ==; no match throws
        // ArgumentException, and more than one match makes SingleOrDefault throw.
        var initial=initialPlan is null?null:PlanCatalog.AvailablePlans.SingleOrDefault(p=>p==initialPlan)??throw new ArgumentException("Choose an available credit pack.",nameof(initialPlan));
        status=Text("Choose a credit pack for your account.",13,"#536A64");selection=Text("One-time purchase. No monthly renewal.",15,"#203A3C");
        // WPF can raise Loaded more than once, so the started flag lets the automatic purchase run
        // only on the first one.
        if(initial is not null){bool started=false;Loaded+=async (_,_)=>{if(started)return;started=true;await Purchase(initial);};}
        integrated=checkout is null;
        this.checkout=checkout??RazorpayPayments.BeginCheckout;this.openBrowser=openBrowser??OpenIntegrated;
        // Each dimension is capped at the work area minus 32; a 1366x728 work area gives 1060 by
        // 696.
        Title="Design Credits | Choose your pack";Width=Math.Min(1060,SystemParameters.WorkArea.Width-32);Height=Math.Min(790,SystemParameters.WorkArea.Height-32);
        MinWidth=380;MinHeight=400;Background=Brush("#F5F7F2");FontFamily=new FontFamily("Segoe UI");WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // The star row holds the scrolling content and the auto row holds the status footer, so
        // the footer stays visible while the cards scroll.
        var root=new Grid{Margin=new Thickness(36,24,36,20)};Content=root;root.RowDefinitions.Add(new() { Height=new GridLength(1,GridUnitType.Star)});root.RowDefinitions.Add(new() { Height=GridLength.Auto});
        // Turning off horizontal scrolling limits the WrapPanel to the viewport width, which is
        // what makes the cards wrap.
        var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};root.Children.Add(scroll);
        var content=new StackPanel();scroll.Content=content;
        var badge=Pill("DESIGN CREDITS","#ECEBE3","#4D584C");badge.HorizontalAlignment=HorizontalAlignment.Center;badge.Margin=new Thickness(0,4,0,0);content.Children.Add(badge);
        var title=new TextBlock{FontSize=36,Foreground=Brush("#19251D"),TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,22,0,10)};
        title.Inlines.Add(new Run("Simple, flexible "));title.Inlines.Add(new Run("Pricing"){FontFamily=new FontFamily("Georgia"),FontStyle=FontStyles.Italic,Foreground=Brush("#3D5A3C")});
        content.Children.Add(title);
        var kicker=Text("No 3D experience required. No complex 3D software to learn.",14,"#6B7469");kicker.TextAlignment=TextAlignment.Center;content.Children.Add(kicker);var promise=Text("Create a bedroom in 15–20 minutes instead of 7–8 hours.*",14,"#235D50");promise.FontWeight=FontWeights.SemiBold;promise.TextAlignment=TextAlignment.Center;promise.Margin=new Thickness(0,10,0,4);content.Children.Add(promise);var basis=Text("*Simple bedroom estimate. Detailed designs, changes and rendering may take longer.",11,"#527570");basis.TextAlignment=TextAlignment.Center;content.Children.Add(basis);
        // Shown only in integrated mode; the account button opens the sign-in window as a modal
        // dialog.
        if(integrated){var hint=Text("Sign in to use AI commands. Choose a pack below; coins are added only after verified payment.",13,"#3D5837");hint.TextAlignment=TextAlignment.Center;hint.Margin=new Thickness(0,14,0,8);content.Children.Add(hint);var account=new Button{Content="Sign in / My account",HorizontalAlignment=HorizontalAlignment.Center,Padding=new Thickness(20,10,20,10)};account.Click+=(_,_)=>new CustomerAccountWindow{Owner=this}.ShowDialog();content.Children.Add(account);}
        // The parsed style dims a button on hover and dims it further when disabled, which is how
        // the buttons look during a purchase. Plan index 1 gets the featured colours and thicker
        // border. The card's grid puts the button in its own auto row, so it sits at the bottom of
        // the card.
        var cards=new WrapPanel{Margin=new Thickness(-8,30,-8,12),Orientation=Orientation.Horizontal};content.Children.Add(cards);var buttonStyle=(Style)XamlReader.Parse("""
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Button">
 <Setter Property="Cursor" Value="Hand"/><Setter Property="FontWeight" Value="SemiBold"/>
 <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button">
  <Border x:Name="Surface" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="1" CornerRadius="6" Padding="{TemplateBinding Padding}"><ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/></Border>
  <ControlTemplate.Triggers><Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Surface" Property="Opacity" Value="0.78"/></Trigger><Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Surface" Property="BorderThickness" Value="2"/></Trigger><Trigger Property="IsEnabled" Value="False"><Setter TargetName="Surface" Property="Opacity" Value="0.45"/></Trigger></ControlTemplate.Triggers>
 </ControlTemplate></Setter.Value></Setter>
</Style>
""");for(int p=0;p<PlanCatalog.AvailablePlans.Count;p++){var plan=PlanCatalog.AvailablePlans[p];bool featured=p==1;var card=new Border{Width=306,MinHeight=740,Margin=new Thickness(8),Padding=new Thickness(24),CornerRadius=new CornerRadius(10),Background=Brush(featured?"#DEECE3":"#FFFFFF"),BorderBrush=Brush(featured?"#79A991":"#CBDDD4"),BorderThickness=new Thickness(featured?2:1)};cards.Children.Add(card);var layout=new Grid();layout.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});layout.RowDefinitions.Add(new(){Height=GridLength.Auto});card.Child=layout;var stack=new StackPanel();layout.Children.Add(stack);var name=Text(plan.Name.ToUpperInvariant(),12,"#173E39");name.Margin=new Thickness(0,0,0,18);stack.Children.Add(name);
// The struck-through prices are fixed text chosen by index, not taken from the plan; every index
// above 1 shows the third value.
var offer=new StackPanel{Orientation=Orientation.Horizontal};var was=Text(p==0?"₹5,000":p==1?"₹10,000":"₹20,000",14,"#527570");was.TextDecorations=TextDecorations.Strikethrough;was.VerticalAlignment=VerticalAlignment.Center;was.Margin=new Thickness(0,0,12,0);offer.Children.Add(was);offer.Children.Add(Pill("≈50% OFF","#CFE5D6","#173E39"));stack.Children.Add(offer);
// The en-IN culture groups digits the Indian way, so 250000 shows as 2,50,000, while the credit
// count below uses the current culture.
var price=Text("₹"+plan.PriceInr.ToString("N0",CultureInfo.GetCultureInfo("en-IN")),36,"#173E39");price.FontWeight=FontWeights.Bold;price.Margin=new Thickness(0,14,0,10);stack.Children.Add(price);stack.Children.Add(Text("Limited Time Period",11,"#527570"));
// Extra credits are measured against the first plan's rate: with a first plan of 2500 for 1000
// credits, a 5000 pack is worth 2000 credits, so 2200 credits gives (2200-2000)/2000*100 = 10.0.
// Index 1 always shows the fixed "≈10%" text instead of the computed figure. A first plan priced
// at zero would make the division throw.
var credits=Text(plan.Credits.ToString("N0")+" credits",15,"#173E39");credits.FontWeight=FontWeights.SemiBold;credits.Margin=new Thickness(0,18,0,12);stack.Children.Add(credits);if(p>0){var baseline=PlanCatalog.AvailablePlans[0];decimal fairCredits=plan.PriceInr*baseline.Credits/baseline.PriceInr;decimal extra=((decimal)plan.Credits-fairCredits)/fairCredits*100m;stack.Children.Add(Pill(p==1?"Get ≈10% extra credits":$"Approx. {extra:F1}% extra credits",p==1?"#235D50":"#CFE5D6",p==1?"#FFFFFF":"#173E39"));var extraInfo=Text("Compared with the Starter credit rate.",11,"#527570");extraInfo.Margin=new Thickness(0,5,0,0);stack.Children.Add(extraInfo);}
stack.Children.Add(new Border{Height=1,Background=Brush("#CBDDD4"),Margin=new Thickness(0,22,0,18)});
// ApproxRooms must look like "low–high" with an en dash, or the split and int.Parse fail. The
// lowest per-room cost divides by the high count: 6000 with "10–15" gives 400–600.
var rooms=Text("Approx. "+plan.ApproxRooms+" rooms",14,"#173E39");rooms.FontWeight=FontWeights.SemiBold;stack.Children.Add(rooms);var roomParts=plan.ApproxRooms.Split('–');var minCost=decimal.Round(plan.PriceInr/int.Parse(roomParts[1]),0,MidpointRounding.AwayFromZero);var maxCost=decimal.Round(plan.PriceInr/int.Parse(roomParts[0]),0,MidpointRounding.AwayFromZero);var roomCost=Text($"Approx. ₹{minCost:N0}–{maxCost:N0} per room",14,"#173E39");roomCost.Margin=new Thickness(0,5,0,0);stack.Children.Add(roomCost);stack.Children.Add(new Border{Height=1,Background=Brush("#CBDDD4"),Margin=new Thickness(0,18,0,22)});
// Every card gets the same feature list; later lines add extra items only for higher indexes.
foreach(var item in new[]{"No 3D experience required","3D modeling & editable model","Create 3D models from wall elevations","Create 3D models from reference images","Revisions & corrections","Camera angle setup","Lighting setup","Export for SketchUp & 3ds Max"}){var feature=Text("✓  "+item,12,"#173E39");feature.Margin=new Thickness(0,0,0,13);stack.Children.Add(feature);}
if(p>0){var extraRooms=Text($"✓  More rooms with {plan.Credits:N0} credits",12,"#173E39");extraRooms.FontWeight=FontWeights.SemiBold;extraRooms.Margin=new Thickness(0,10,0,10);stack.Children.Add(extraRooms);}
if(p==2){var priority=Text("✓  Priority support",12,"#173E39");priority.FontWeight=FontWeights.SemiBold;priority.Margin=new Thickness(0,8,0,0);stack.Children.Add(priority);}
// The Click handler captures plan directly; Tag also stores it on the button.
var choose=new Button{Style=buttonStyle,Content="Choose "+plan.Name.ToLowerInvariant()+" ↗",Tag=plan,Padding=new Thickness(12,14,12,14),Margin=new Thickness(0,28,0,0),Background=Brush("#235D50"),BorderBrush=Brush("#235D50"),Foreground=Brush("#FFFFFF"),FontSize=13};
Grid.SetRow(choose,1);layout.Children.Add(choose);purchaseButtons.Add(choose);choose.Click+=async(_,_)=>await Purchase(plan);}
        // Allows 18 for the scrollbar, picks 3 columns from 880, 2 from 600 and 1 otherwise, and
        // subtracts each card's 16 of margin. For example, width 998 gives viewport 980, three
        // columns and cards of about 310.7. ItemHeight is reset to NaN before measuring so the old
        // height does not limit the measure. Setting it to the tallest card then makes every card
        // the same height.
        scroll.SizeChanged+=(_,_)=>{double viewport=Math.Max(300,scroll.ActualWidth-18);int columns=viewport>=880?3:viewport>=600?2:1;cards.ItemHeight=double.NaN;double tallest=0;foreach(Border card in cards.Children){card.Width=Math.Max(270,viewport/columns-16);card.Measure(new Size(card.Width+16,double.PositiveInfinity));tallest=Math.Max(tallest,card.DesiredSize.Height);}cards.ItemHeight=Math.Ceiling(tallest);};
        var escrow=Text("No revision-count limit; AI corrections use credits. Room estimates vary with complexity and revisions. No monthly renewal.",12,"#727A6E");escrow.TextAlignment=TextAlignment.Center;content.Children.Add(escrow);
        // Selection and status start collapsed here, and Purchase makes them visible.
        var footer=new Border{Background=Brush("#F7F6F1"),BorderBrush=Brush("#E1E3DA"),BorderThickness=new Thickness(0,1,0,0),Padding=new Thickness(0,12,0,0),Margin=new Thickness(0,16,0,0)};Grid.SetRow(footer,1);root.Children.Add(footer);var footerStack=new StackPanel();footer.Child=footerStack;selection.FontWeight=FontWeights.Normal;selection.FontSize=12;selection.Visibility=Visibility.Collapsed;footerStack.Children.Add(selection);status.Visibility=Visibility.Collapsed;status.FontSize=12;status.Margin=new Thickness(0,6,0,10);footerStack.Children.Add(status);
    }

    /// <summary>
    /// Opens the payment page in a non-modal window and polls the balance every 5 seconds. busy
    /// keeps refreshes from overlapping and done stops later updates. checkoutUser records who
    /// started the checkout, so a balance fetched after a sign-out or account switch is discarded.
    /// A failed refresh tells the user not to pay again.
    /// </summary>
    private void OpenIntegrated(string url){var window=new PaymentBrowserWindow(url){Owner=this};var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(5)};bool busy=false,done=false;int refreshAttempts=0;string? checkoutUser=CustomerAccount.UserId;async Task Refresh(){if(busy||done)return;busy=true;try{var billing=await CustomerAccount.Billing();if(done||CustomerAccount.UserId!=checkoutUser)return;status.Text=$"{Math.Floor(billing.AvailableCredits):N0} {(billing.Mode=="test"?"test credits":"Design Credits")} available. Payment is confirmed only after server verification.";if(Application.Current.MainWindow is MainWindow main)main.UpdateBillingBalance(billing);}catch{status.Text="Balance refresh unavailable. Do not pay again; refresh My account shortly.";}finally{busy=false;}}
        // Acts only once, and only for the user who started the checkout. It closes the payment
        // window and this window, then fetches the balance again for the main window. If that
        // fetch fails, the main window shows a manual-refresh message instead.
        window.PaymentVerified+=async()=>{if(done||checkoutUser is null||CustomerAccount.UserId!=checkoutUser)return;done=true;timer.Stop();window.Close();Close();Application.Current.MainWindow?.Activate();try{var refreshedBilling=await CustomerAccount.Billing();if(CustomerAccount.UserId==checkoutUser&&Application.Current.MainWindow is MainWindow main)main.UpdateBillingBalance(refreshedBilling);}catch{if(Application.Current.MainWindow is MainWindow main)main.StatusText.Text="Payment verified. Refresh My account to retrieve the latest balance.";}};
        // The counter stops the timer on the third tick, so polling runs at most three times,
        // about 15 seconds. Closing the payment window triggers one last refresh before done is
        // set. Closing this window sets done straight away.
        timer.Tick+=async(_,_)=>{if(busy)return;if(++refreshAttempts>=3)timer.Stop();await Refresh();};window.Closed+=async(_,_)=>{timer.Stop();await Refresh();done=true;};Closed+=(_,_)=>{done=true;timer.Stop();};window.Show();timer.Start();
    }

    /// <summary>
    /// Shows the selection, locks the buttons, optionally makes the user sign in, and opens the
    /// checkout link. The finally block re-enables the buttons on every exit, including the early
    /// sign-in return.
    /// </summary>
    private async Task Purchase(CreditPlan plan)
    {
        selection.Visibility = Visibility.Visible;
        status.Visibility = Visibility.Visible;
        SelectedPlan = plan;
        selection.Text = $"{plan.Credits:N0} Design Credits  |  Pack price: ₹{plan.PriceInr:N0}";
        status.Text = "Preparing your selected pack...";
        foreach (var button in purchaseButtons) button.IsEnabled = false;
        try
        {
            // In integrated mode, EnsureAccount gets callbacks that load the profile, read the
            // email and open the modal sign-in window; a false result ends the purchase.
            if (integrated && !await RazorpayPayments.EnsureAccount(CustomerAccount.LoadProfile,()=>CustomerAccount.Email,()=>new CustomerAccountWindow{Owner=this}.ShowDialog()))
            {
                status.Text = "Sign in to purchase credits."; return;
            }

            var link = await checkout(plan);
            openBrowser(link);
            // A link from a fixed set of hosted payment pages produces a message saying support
            // must verify the payment. Any other link is treated as a checkout tied to the
            // signed-in account.
            status.Text = new[] { "https://razorpay.com/payment-button/pl_EXAMPLE000001/view", "https://razorpay.com/payment-button/pl_EXAMPLE000002/view", "https://razorpay.com/payment-button/pl_EXAMPLE000003/view", "https://razorpay.me/@examplestudio" }.Contains(link)
                ? $"Hosted Razorpay page opened. Selected pack: {plan.Name}, INR {plan.PriceInr:N0}, {plan.Credits:N0} credits. No credits confirmed; this hosted payment needs support verification."
                : "Secure checkout opened for your signed-in account. Credits will appear after server verification.";
        }
        catch (Exception exception) { status.Text = exception is HttpRequestException or TaskCanceledException ? "Could not reach checkout. Check your connection. No payment has been confirmed." : exception.Message; }
        finally { foreach (var button in purchaseButtons) button.IsEnabled = true; }
    }
}
