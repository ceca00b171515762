/*
 * A container node of the menu tree. Its constructor marks the wrapped model as a Container and
 * allows remove, insert-before, rename and move. Its methods walk the subtree to find the highest
 * number inside matching display names, and to measure how many levels of branches it holds.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace JaldeMex.ValraRio.Controls.Menu
{
  public class IndustrialGraphicsMenuBranchViewModel : IndustrialGraphicsMenuTreeNodeBaseViewModel
  {
    public IndustrialGraphicsMenuBranchViewModel(IIndustrialGraphicsMenuViewModel parentTreeViewModel, IndustrialGraphicsMenuNode model) : base(parentTreeViewModel, model, true)
    {
      CanRemove = true;
      CanInsertBefore = true;
      CanRename = true;
      CanMove = true;
      Model.Type = IndustrialGraphicsMenuNodeType.Container;
    }

    public IndustrialGraphicsMenuBranchViewModel(IIndustrialGraphicsMenuViewModel parentTreeViewModel) : this(parentTreeViewModel, new IndustrialGraphicsMenuNode())
    {
    }

    public IndustrialGraphicsMenuBranchViewModel(IIndustrialGraphicsMenuViewModel parentTreeViewModel, string displayName) : this(parentTreeViewModel, new IndustrialGraphicsMenuNode(displayName))
    {
    }

    /// <summary>
    /// Returns the largest integer captured by group 1 of the pattern across the visited T nodes,
    /// or 0 when none match. Blank names are skipped, and group 1 must capture digits or int.Parse
    /// throws. For example, with Folder (\d+) and the names Folder 3 and Folder 7, the result is 7.
    /// </summary>
    public int GetIndexFromDefaultTreeItems<T>(string matchStringRegex) where T : class, IIndustrialGraphicsMenuTreeNodeViewModel
    {
      var result = 0;
      var branchNameRegex = new Regex(matchStringRegex);

      this.Visit<T>(n =>
      {
        if (String.IsNullOrWhiteSpace(n.DisplayName))
          return true;
        var match = branchNameRegex.Match(n.DisplayName);

        if (!match.Success)
          return true;

        var i = int.Parse(match.Groups[1].Value);
        result = Math.Max(result, i);
        return true;
      }, true, true);

      return result;
    }

    /// <summary>
    /// Only branch levels count; leaf children are ignored. A branch with no branch children yields
    /// 2, and each nested branch level adds 1, so a branch holding one empty branch yields 3.
    /// </summary>
    public override int GetBranchLength()
    {
      return Children.OfType<IndustrialGraphicsMenuBranchViewModel>().Any()
          ? Children.OfType<IndustrialGraphicsMenuBranchViewModel>().Max(n => n.GetBranchLength()) + 1
          : 2;
    }
  }
}
