<%@ Page Language="C#" %>
<!DOCTYPE html>
<html><head><title>Signed off</title></head><body><p>You are signed off.</p></body></html>
