<%@ Page Language="C#" MasterPageFile="~/Site.master" Inherits="Default" %>
<asp:Content ContentPlaceHolderID="Main" runat="server">
<div id="divForm" runat="server">
  <h2><asp:Label ID="Step1" runat="server" Text="<%$ Resources:LocalizedText, Step1 %>" /></h2>
  <p><asp:Label ID="Step1Tag" runat="server" Text="<%$ Resources:LocalizedText, Step1Tag %>" /></p>
  <h3><asp:Label ID="Step1Title" runat="server" Text="<%$ Resources:LocalizedText, Step1Title %>" /></h3>
  <p><asp:Label ID="Step1Desc" runat="server" /></p>
  <asp:Label ID="BrowseBtn" runat="server" Text="<%$ Resources:LocalizedText, BrowseBtn %>" />
  <input type="file" id="oFile" runat="server" multiple="multiple" />
  <h2><asp:Label ID="Step2" runat="server" Text="<%$ Resources:LocalizedText, Step2 %>" /></h2>
  <p><asp:Label ID="Step2Tag" runat="server" Text="<%$ Resources:LocalizedText, Step2Tag %>" /></p>
  <h3><asp:Label ID="Step2ContactTitle" runat="server" Text="<%$ Resources:LocalizedText, Step2ContactTitle %>" /></h3>
  <asp:TextBox ID="FromEmail" runat="server" />
  <p><asp:Label ID="Step2ContactTag" runat="server" Text="<%$ Resources:LocalizedText, Step2ContactTag %>" /></p>
  <h3><asp:Label ID="Step2MsgTitle" runat="server" Text="<%$ Resources:LocalizedText, Step2MsgTitle %>" /></h3>
  <asp:TextBox ID="oMsg" runat="server" TextMode="MultiLine" />
  <p><asp:Label ID="Step2MsgTag" runat="server" Text="<%$ Resources:LocalizedText, Step2MsgTag %>" /></p>
  <h2><asp:Label ID="Step3" runat="server" Text="<%$ Resources:LocalizedText, Step3 %>" /></h2>
  <p><asp:Label ID="Step3Tag" runat="server" Text="<%$ Resources:LocalizedText, Step3Tag %>" /></p>
  <asp:Button ID="btnUpload" runat="server" Text="<%$ Resources:LocalizedText, btnUpload %>" OnClick="btnUpload_Click" />
</div>
<div id="divError" runat="server" visible="false"><asp:Label ID="lblError" runat="server" /></div>
<div id="divConfirm" runat="server" visible="false">
  <h2><asp:Label ID="Step4" runat="server" Text="<%$ Resources:LocalizedText, Step4 %>" /></h2>
  <p><asp:Label ID="Step4Tag" runat="server" Text="<%$ Resources:LocalizedText, Step4Tag %>" /></p>
  <asp:Panel ID="frmConfirmation" runat="server">
    <asp:Label ID="Step4ConfirmMsg" runat="server" Text="<%$ Resources:LocalizedText, Step4ConfirmMsg %>" />
    <asp:Label ID="lblUploadResult" runat="server" />
    <asp:Label ID="lblRefID" runat="server" />
  </asp:Panel>
  <p><asp:Label ID="Step4AnotherMsg" runat="server" Text="<%$ Resources:LocalizedText, Step4AnotherMsg %>" /></p>
  <asp:Button ID="NewRequest" runat="server" Text="<%$ Resources:LocalizedText, NewRequest %>" OnClick="NewRequest_Click" />
</div>
<asp:Panel ID="frmHeaders" runat="server" Visible="false"><asp:Label ID="lblReqHeaders" runat="server" /></asp:Panel>
</asp:Content>
