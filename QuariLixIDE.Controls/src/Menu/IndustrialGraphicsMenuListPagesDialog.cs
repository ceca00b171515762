/*
 * A resizable modal dialog for choosing a page from a browser view model. It listens to the
 * browser's item list and raises IsOkEnabled again whenever SelectedItems changes. OK becomes
 * active only once a selected page differs from the one passed in. Dispose must be called to drop
 * that subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.Common.DialogService;
using Resources = JaldeMex.ValraRio.Controls.Menu.Resources;
using JaldeMex.Graphics.Browser;
using System.ComponentModel;
using System.Windows;

namespace JaldeMex.ValraRio.Controls.Menu
{
  internal sealed class IndustrialGraphicsMenuListPagesDialog : ModalDialogBase, IDisposable
  {
    #region Fields

    readonly string originalSelectedPageName;
       
    #endregion
        
    /// <summary>
    /// The OK button reads its enabled state from the property named IsOkEnabled, so that name must
    /// match the property below.
    /// </summary>
    public override IEnumerable<DialogResponseButton> ResponseButtons { get; } = new[]
      {
        new DialogResponseButton("OkButton")
        {
          IsEnabledProperty = "IsOkEnabled",
        },
        new DialogResponseButton("CancelButton"),
      };

    public override IEnumerable<DialogResponseButton> NotificationResponseButtons { get; } = new [] {
      new DialogResponseButton("CancelButton")
      };

    public IndustrialGraphicsMenuListPagesDialog(IBrowserViewModel browserViewModel, string originalSelectedPageName)
    {
      Browser = browserViewModel ?? throw new ArgumentNullException("browserViewModel");
      this.originalSelectedPageName = originalSelectedPageName ?? throw new ArgumentNullException("originalSelectedPageName");

      // The dialog opens at 1100 by 635 and cannot shrink below 725 by 425.
      Width = 1100;
      Height = 635;
      MinWidth = 725;
      MinHeight = 425;
      MaxWidth = Int32.MaxValue;

      Browser.ItemList.PropertyChanged += ItemListOnPropertyChanged;
    }

    #region Properties

    public IBrowserViewModel Browser { get; private set; }

    public override string Title
    {
      get { return Resources.IndustrialGraphicsMenuSelectPageDialog; }
    }

    public string SelectedPage
    {
      // Takes the first selected item, so it throws when nothing is selected. Every selected item
      // must be an IGraphicViewModel.
      get
      {
        return ((IGraphicViewModel)Browser.ItemList.SelectedItems.First()).Identity.PageName;
      }
    }

    public bool IsOkEnabled
    {
      get
      {
        // False when nothing is selected; true as soon as any selected page name differs from the
        // original one.
        return Browser.ItemList.SelectedItems
                           .Any(i => ((IGraphicViewModel)i).Identity.PageName != originalSelectedPageName);
      }
    }

    public override bool CanResize
    {
      get
      {
        return true;
      }
    }

    public override SizeToContent SizeToContent
    {
      get { return SizeToContent.Manual; }
    }
        
    #endregion
        
    public void Dispose()
    {
      Browser.ItemList.PropertyChanged -= ItemListOnPropertyChanged;
      Browser = null;
    }

    private void ItemListOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if(e.PropertyName == "SelectedItems")
        OnPropertyChanged("IsOkEnabled");

    }

  }
}
