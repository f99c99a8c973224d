/*
 * Serves as the hub shown after a reader identifies: it offers taking, returning and viewing their
 * own books, or ending the session. The constructor and Page_Loaded both work out from the Params
 * switches and the current user's debt state which actions are shown, which are enabled and which
 * warning appears. Each button refreshes the session and swaps the main frame's content to the
 * next page. The back button instead closes the session and returns to the shared main page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RfidStation.AdditionalWindows;

namespace RfidStation
{
    public partial class PageUserCabinet : UserControl
    {
        private readonly MainWindow parent;
        
        /// <summary>
        /// Page_Loaded sets btnTake.IsEnabled again from its own checks and keeps this UseDebtMode
        /// block.
        /// </summary>
        public PageUserCabinet(MainWindow owner)
        {
            InitializeComponent();
            parent = owner;
            
            if (Params.UseDebtMode && App.CurrentUser.IsUserHaveDebts)
            {
                txtTakingError.Visibility = Visibility.Visible;
                btnTake.IsEnabled = false;
            }
            else
            {
                txtTakingError.Visibility = Visibility.Hidden;
            }
        }

        private void BtnMyBooks_Click(object sender, EventArgs e)
        {
            parent.UpdateUserSession();
            var pageUserForm = new PageUserFormular(parent);
            parent.frame.Content = pageUserForm;
        }

        private void BtnGoBack_Click(object sender, EventArgs e)
        {
            // Unlike the other buttons, this one ends the session and stops the card-label timer
            // before showing the main page again.
            parent.CloseUserSession();
            parent.TmrCardLabel.Stop();
            parent.frame.Content = MainWindow.MainPage;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            lblShowUserName.Content = App.CurrentUser.UserName;

            if (!Params.UseReturnMode)
            {
                btnReturn.Visibility = Visibility.Hidden;
                Grid.SetColumnSpan(btnTake, 2);
            }

            if (!Params.UseTakeMode)
            {
                btnTake.Visibility = Visibility.Hidden;
            }

            // With renewals disabled, the "my books" button caption is switched to the MyCabinet
            // resource, since that page then only lists books.
            if (!Params.UseRenew)
            {
                var text = btnMyBooks.Content as TextBlock;
                if (text != null)
                {
                    text.SetResourceReference(TextBlock.TextProperty, "MyCabinet");
                }
            }

            // Taking needs all three checks to pass. Overdue books block it unless
            // AllowTakeIfDebts is set. A Debt object must allow CanTake. The debt mode must not be
            // active while the user has debts. For example, a user with overdue books,
            // AllowTakeIfDebts off and no Debt object gets isTakePossible false.
            var isTakePossible = (Params.AllowTakeIfDebts || !App.CurrentUser.HasOverdueBooks) 
                                 && (App.CurrentUser.Debt == null || App.CurrentUser.Debt.CanTake)
                                 && !(Params.UseDebtMode && App.CurrentUser.IsUserHaveDebts);

            var isReturnPossible = (Params.AllowReturnIfDebts || !App.CurrentUser.HasOverdueBooks)
                && (App.CurrentUser.Debt == null || App.CurrentUser.Debt.CanReturn);

            btnTake.IsEnabled = isTakePossible;
            btnReturn.IsEnabled = isReturnPossible;

            // The debt's own TakeMsg is shown only when the Debt object itself forbids taking; any
            // other blocking reason gets the generic text.
            if (!isTakePossible)
            {
                txtTakingError.Visibility = Visibility.Visible;
                txtTakingError.Text = App.CurrentUser.Debt?.CanTake == false
                    ? App.CurrentUser.Debt.TakeMsg
                    : "Выдача недоступна. Погасите задолженность";
            }

            // This block runs after the take block and overwrites its text. When both actions are
            // blocked and the Debt object does not forbid returning, the combined "operations
            // unavailable" text replaces the take-only one.
            if (!isReturnPossible)
            {
                txtTakingError.Visibility = Visibility.Visible;
                txtTakingError.Text = App.CurrentUser.Debt?.CanReturn == false
                    ? App.CurrentUser.Debt.ReturnMsg
                    : isTakePossible
                        ? "Возврат недоступен. Погасите задолженность"
                        : "Операции недоступны. Погасите задолженность";
            }
            
            App.PlaySound("ChooseAction");
        }

        private void BtnTake_Click(object sender, RoutedEventArgs e)
        {
            parent.UpdateUserSession();
            var operPage = new PageUserOperations(parent, PageUserOperations.Operations.Take);
            parent.frame.Content = operPage;
        }

        private void BtnReturn_Click(object sender, RoutedEventArgs e)
        {
            parent.UpdateUserSession();
            var operPage = new PageUserOperations(parent, PageUserOperations.Operations.Return);
            parent.frame.Content = operPage;
        }
    }
}
