/*
 * Shows the entries of a licence package in a grid and records which ones the user picks. Each
 * entry is copied into a row of a DataTable bound to the grid. The row's Index column keeps the
 * entry's position in package.Entries. UpdateSelection copies each row's checkbox back to the
 * entry's Selected flag. It then asks LicensePackageService.Selection to judge the result; an
 * InvalidOperationException disables the accept button and puts its message in the status line.
 * Invalid entries are kept out in three places: the bulk buttons, CellBeginEdit and the read-only
 * cells set in DataBindingComplete.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Zenvitor.Interop.UI;
namespace Zenvitor.SystemAdmin
{
  internal sealed class LicensePackageForm : Form
  {
    /// <summary>
    /// Rows are matched to entries through their Index value, not their grid position, so the match
    /// still holds if the grid sorts its rows.
    /// </summary>
    private readonly LicensePackage package;private readonly DataTable rows=new DataTable();
    private readonly DataGridView grid=new DataGridView();
    private readonly Label status=new Label{Dock=DockStyle.Fill,AutoEllipsis=true},detail=new Label{Dock=DockStyle.Fill,Padding=new Padding(4,8,4,2)};
    private readonly Button accept=new Button{Text = "Carregar selecionadas",Width=185,Height=36,FlatStyle=FlatStyle.Flat};
    internal LicensePackageForm(LicensePackage package,bool dark)
    {
      this.package=package;Text="Zenvitor | Pacote de licenças";Font=new Font("Segoe UI",10);Size=new Size(1180,720);MinimumSize=new Size(960,620);StartPosition=FormStartPosition.CenterParent;
      using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenvitorAdmin.ico"))Icon=new Icon(stream);
      var palette=ZenvitorThemePalette.For(dark);var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(20)};
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));root.RowStyles.Add(new RowStyle(SizeType.Absolute,90));root.RowStyles.Add(new RowStyle(SizeType.Absolute,46));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,56));root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));Controls.Add(root);
      var intro=new Label{Text="Licenças válidas, num só pacote\r\nTodas as licenças válidas estão selecionadas. Desmarque as que não pretende carregar.\r\nAs licenças inválidas ou fora de prazo ficam identificadas e não são importadas.",Dock=DockStyle.Fill,Padding=new Padding(12,8,12,6)};root.Controls.Add(intro,0,0);
      var selectionButtons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};root.Controls.Add(selectionButtons,0,1);
      // EndEdit runs first so a pending checkbox edit is not committed over the bulk change.
      // "Select" sets only valid entries to true, and "Deselect" clears every row; each foreach
      // pass captures its own mark.
      foreach(var mark in new[]{true,false}){var button=new Button{Text = mark?"Selecionar todas as válidas":"Desmarcar todas",Width=mark?215:165,Height=34,FlatStyle=FlatStyle.Flat};button.Click+=(s,e)=>{grid.EndEdit();foreach(DataRow row in rows.Rows)row["Selected"]=mark&&package.Entries[(int)row["Index"]].Valid;grid.Refresh();UpdateSelection();};selectionButtons.Controls.Add(button);}
      rows.Columns.Add("Selected",typeof(bool));rows.Columns.Add("Index",typeof(int));
      foreach(var name in new[]{"State","License","Company","TaxId","Modules","Users","Period","Detail"})rows.Columns.Add(name);
      foreach(var entry in package.Entries){var license=entry.License;var header=license==null?null:license.Header.Rows[0];
        // Each module key is shown as its ModuleCodes name, or as its invariant number text when
        // it has no entry there; an entry without a licence gets an empty string.
        var modules=license==null?"":string.Join(", ",license.Modules.Select(m=>CompanyBootstrap.ModuleCodes.TryGetValue(m.Item1,out var id)?id:m.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // When the licence is missing, the licence column falls back to entry.Id and the other
        // licence fields stay blank. A null Error shows the success text instead.
        rows.Rows.Add(entry.Selected,package.Entries.IndexOf(entry),entry.Valid?"Válida":"Não carregar",header==null?entry.Id:Convert.ToString(header["IdSol"]),license?.Name??"",license?.TaxId??"",modules,
          header==null?"":Convert.ToString(header["NumberOfUsers"]),header==null?"":((DateTime)header["LicenseStartDate"]).ToString("dd/MM/yyyy")+" — "+((DateTime)header["LicenseEndDate"]).ToString("dd/MM/yyyy"),entry.Error??"Hash, NIF, prazo e módulos verificados");}
      grid.Dock=DockStyle.Fill;grid.AutoGenerateColumns=false;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.RowHeadersVisible=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;
      grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="Selected",DataPropertyName="Selected",HeaderText="",Width=34});
      foreach(var c in new[]{new[]{"State","Estado","115"},new[]{"License","Licença","75"},new[]{"Company","Empresa","210"},new[]{"TaxId","NIF","115"},
        new[]{"Modules","Módulos","150"},new[]{"Users","Postos","60"},new[]{"Period","Validade","210"},new[]{"Detail","Resultado / detalhe","280"}})
        grid.Columns.Add(new DataGridViewTextBoxColumn{Name=c[0],HeaderText=c[1],DataPropertyName=c[0],Width=int.Parse(c[2]),ReadOnly=true});
      // A checkbox click is committed at once, so CellValueChanged fires, and the status updates,
      // before the cell loses focus.
      grid.DataSource=rows;grid.CurrentCellDirtyStateChanged+=(s,e)=>{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
      // Column 0 is the Selected checkbox. Editing it is cancelled for rows whose entry is
      // invalid.
      grid.CellBeginEdit+=(s,e)=>{if(e.ColumnIndex==0&&!package.Entries[(int)((DataRowView)grid.Rows[e.RowIndex].DataBoundItem)["Index"]].Valid)e.Cancel=true;};
      grid.CellValueChanged+=(s,e)=>UpdateSelection();grid.SelectionChanged+=(s,e)=>{if(grid.CurrentRow!=null)detail.Text="Licença " + grid.CurrentRow.Cells["License"].Value + ": " + grid.CurrentRow.Cells["Detail"].Value;};
      // After binding, the checkbox of every invalid entry is made read-only as well, so it cannot
      // be ticked directly.
      grid.DataBindingComplete+=(s,e)=>{foreach(DataGridViewRow view in grid.Rows)view.Cells[0].ReadOnly=!package.Entries[(int)((DataRowView)view.DataBoundItem)["Index"]].Valid;};
      root.Controls.Add(grid,0,2);root.Controls.Add(detail,0,3);
      var footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(0,10,0,0),Margin=Padding.Empty};
      // The status label takes the remaining width, and the buttons get a fixed 335 pixels, enough
      // for 185 + 130 plus margins.
      footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,335f));footer.Controls.Add(status,0,0);
      var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Margin=Padding.Empty};
      // With right-to-left flow, Cancel, added first, sits at the far right and accept sits to its
      // left. CancelButton makes Esc close the dialog with Cancel.
      var cancel=new Button{Text="Cancelar",Width=130,Height=36,FlatStyle=FlatStyle.Flat,DialogResult=DialogResult.Cancel};CancelButton=cancel;buttons.Controls.Add(cancel);buttons.Controls.Add(accept);footer.Controls.Add(buttons,1,0);root.Controls.Add(footer,0,4);
      // The last edit is committed and the selection is checked again before closing. If the
      // service still rejects it, the button is disabled and the dialog stays open.
      accept.Click+=(s,e)=>{grid.EndEdit();UpdateSelection();if(!accept.Enabled)return;DialogResult=DialogResult.OK;Close();};
      MainForm.ApplyPalette(this,palette);intro.BackColor=palette.Sidebar;intro.ForeColor=Color.White;accept.BackColor=palette.Accent;accept.ForeColor=Color.White;
      grid.EnableHeadersVisualStyles=false;grid.BackgroundColor=palette.Surface;grid.GridColor=palette.Border;grid.DefaultCellStyle.BackColor=palette.Surface;grid.DefaultCellStyle.ForeColor=palette.Text;
      grid.DefaultCellStyle.SelectionBackColor=palette.Accent;grid.DefaultCellStyle.SelectionForeColor=Color.White;grid.ColumnHeadersDefaultCellStyle.BackColor=palette.SurfaceAlternative;grid.ColumnHeadersDefaultCellStyle.ForeColor=palette.Text;
      // Sets the initial status and button state from the entries' starting Selected values.
      UpdateSelection();
    }
    /// <summary>
    /// For example, with 3 valid entries, 1 invalid and 2 ticked, an accepted selection shows "2
    /// selecionada(s) de 3 válidas · 1 rejeitada(s)".
    /// </summary>
    private void UpdateSelection()
    {
      // Entries must be updated before the service is asked, since it reads Selected from the
      // package.
      foreach(DataRow row in rows.Rows)package.Entries[(int)row["Index"]].Selected=(bool)row["Selected"];
      try{var selected=LicensePackageService.Selection(package);status.Text=selected.Count+" selecionada(s) de "+package.Entries.Count(e=>e.Valid)+" válidas · "+package.Entries.Count(e=>!e.Valid)+" rejeitada(s)";accept.Enabled=true;}
      catch(InvalidOperationException ex){status.Text=ex.Message;accept.Enabled=false;}
    }
  }
}
