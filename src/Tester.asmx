<%@ WebService Language="C#" CodeBehind="Tester.asmx.cs" Class="Service.Tester" %>
