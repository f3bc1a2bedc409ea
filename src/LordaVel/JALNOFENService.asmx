<%@ WebService Language="C#" Class="LordaVel.JALNOFENService" %>
