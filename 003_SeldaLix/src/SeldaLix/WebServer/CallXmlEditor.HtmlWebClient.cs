/*
 * Builds an HTML fragment that hosts an in-browser editor for a CallXML script served by the
 * application's own API. Render reads the script's API path from an element attribute, escapes it
 * with JsStringEncode, and emits a placeholder div plus a script block holding the whole client
 * library and a call to s3_callxml_load. In the browser, the script fetches the script XML and the
 * list of known actions, then draws each element as a box inside nested tables. The user can edit
 * attributes, add elements and delete them. Each edit changes the in-browser XML document, then
 * PUTs the entire document back to the same API path.
 */
using System;
using System.Text;
using System.Xml.Linq;

namespace SeldaLix.WebServer
{
	/// <summary>
	/// Holds the client script as one verbatim-string constant, where each doubled quote becomes a
	/// single double quote in the emitted JavaScript. Every Render result embeds a full copy of the
	/// script, so two editors on one page redefine the same global functions. They also share
	/// s3_callXmlActionsInfoArray, which ends up holding whichever actions-info reply arrived last.
	/// The XML node is changed before the PUT is sent, while the page updates only in the 200
	/// callback. On any other status the on-screen label keeps reading 'saving...' and the rows are
	/// not redrawn.
	/// </summary>
	internal static class CallXmlEditor
	{
    /// <summary>
    /// s3_callxml_load adds a random rnd value and the token to the URL, fetches the script XML,
    /// and hands it to s3_callxml_display. That function first fills s3_callXmlActionsInfoArray and
    /// only then draws rows, because the inline attributes and the add-new list both read that
    /// array. Each action's requiredAttrs is split on ';', empty parts are skipped, and missing
    /// ones are shown as '[none]'. Children of tags listed in s3_callxml_mayContainSteps are
    /// numbered, so an 'if' with children a and b shows step#1 and step#2. Other parents pass 0 and
    /// leave the number cell blank.
    /// </summary>
    private const string jsFunctions =
@"var s3_callxml_editBorderStyle = '2px solid #F40';
var s3_callXmlActionsInfoArray = null;
if (!Array.prototype.indexOf) {
Array.prototype.indexOf = function(obj, start) {
for (var i = (start || 0), j = this.length; i < j; i++) if (this[i] === obj) { return i; }
return -1;
}
}
function s3_waitForEnterKey(editor, enterkeyHandler) {
    if (!window.addEventListener) {
      editor.s3_enterkeyHandler = enterkeyHandler;
      document.onkeydown = function(event) {        event = event || window.event;
        if (!editor.s3_enterkeyHandler) return;
        var keyCode = event.which || event.keyCode;
        if (keyCode == 13) { editor.s3_enterkeyHandler(); editor.s3_enterkeyHandler = null; }
       };
    }
    else editor.onkeydown = function(e) { if (e.keyCode == 13) enterkeyHandler(); };
}
function s3_handleEditorTextChange(editor, changeHandler) {
    if (!window.addEventListener) {
         editor.attachEvent('onpropertychange', function(e) { 
           if (e.propertyName === 'value') {
             changeHandler(editor);
            }
          });    }
    else editor.onkeyup = function(e) { changeHandler(e.target); };
}
function s3_callxml_mayContainSteps(parentTagName) {
  return ['on', 'function', 'callxml', 'if', 'else', 'case', 'default', 'block', 'run', 'ifconferenceexists', 'ifcallexists',     'settimeout'].indexOf(parentTagName) > -1;
}
function s3_callxml_mayContainChildren(parentTagName) {
  if (s3_callxml_mayContainSteps(parentTagName)) return true;
  return ['params', 'switch', 'call', 'sendfax', 'receivefax'].indexOf(parentTagName) > -1;
}
function s3_callxml_appendBox(container, text, col1, col2) {    var boxContainer = document.createElement('div');
    boxContainer.style.borderRadius = '2px'; boxContainer.style.padding = '2px';
    boxContainer.style.borderStyle = 'solid'; boxContainer.style.borderColor = '#222D2E'; boxContainer.style.borderWidth = '1px';
    boxContainer.style.backgroundColor = col1;
    var b = document.createElement('b'); b.style.backgroundColor = '#EEE'; boxContainer.appendChild(b);
    var t = document.createTextNode(text); b.appendChild(t);
    container.appendChild(boxContainer);
    return boxContainer;
}
function s3_callxml_resizeEditor(editor) {
  var l = editor.value.length; if (l < 3) l = 3; editor.size = l;}
function s3_callxml_save(apiUrl, xmlDocument, cb) {
  var request = new XMLHttpRequest();   request.open('PUT', apiUrl, true);   request.send(xmlDocument.documentElement.outerHTML || xmlDocument.documentElement.xml);
  request.onreadystatechange = function() {
    if (request.readyState == 4) {
        if (request.status == 200) {
          cb();
        }
     }
  }
}
function s3_callxml_saveAttribute(apiUrl, attributeContainer, attributeValueSpan, saveButton, editor) {
  while (attributeValueSpan.firstChild) attributeValueSpan.removeChild(attributeValueSpan.firstChild);
  attributeValueSpan.appendChild(document.createTextNode(editor.value));
  attributeValueSpan.s3_callxml_xmlElement.setAttribute(attributeValueSpan.s3_callxml_xmlAttributeName, editor.value);
  saveButton.value = 'saving...';
  s3_callxml_save(apiUrl, attributeValueSpan.s3_callxml_xmlElement.ownerDocument, function() {
    attributeContainer.removeChild(editor);
    attributeContainer.removeChild(saveButton);
    attributeValueSpan.style.display = 'inline';
  });
}
var s3_callxml_nonExistingAttrString = '[none]';
function s3_callxml_editAttribute(apiUrl, attributeContainer, attributeValueSpan) {
  attributeValueSpan.style.display = 'none';
  var editor = document.createElement('input');
  editor.setAttribute('type', 'text');
  var attrValue = attributeValueSpan.s3_callxml_xmlElement.getAttribute(attributeValueSpan.s3_callxml_xmlAttributeName);
  if (!attrValue)
     editor.setAttribute('value', '');
   else editor.setAttribute('value', attrValue);
  attributeContainer.appendChild(editor);  editor.focus(); editor.select();
  s3_callxml_resizeEditor(editor);
  s3_handleEditorTextChange(editor, function(e) { s3_callxml_resizeEditor(editor); });
  var saveButton = document.createElement('a'); attributeContainer.appendChild(saveButton);
  saveButton.setAttribute('class', 'saveButton');
  saveButton.appendChild(document.createTextNode('OK'));
  saveButton.style.cursor = 'pointer';
  saveButton.onclick = function(e) { s3_callxml_saveAttribute(apiUrl, attributeContainer, attributeValueSpan, saveButton, editor); };
 s3_waitForEnterKey(editor, function() { s3_callxml_saveAttribute(apiUrl, attributeContainer, attributeValueSpan, saveButton, editor); });
}
function s3_callxml_appendInlineAttribute(apiUrl, inlineAttributesContainer, xmlElement, xmlAttributeName) {
    var attributeContainer = document.createElement('span'); inlineAttributesContainer.appendChild(attributeContainer); 
   inlineAttributesContainer.appendChild(document.createTextNode(' '));
    attributeContainer.style.backgroundColor = '#EEE'; attributeContainer.style.margin = '3px'; attributeContainer.style.padding = '1px';    attributeContainer.appendChild(document.createTextNode(xmlAttributeName + '='));
    var valueSpan = document.createElement('span'); attributeContainer.appendChild(valueSpan);
   var attrValue = xmlElement.getAttribute(xmlAttributeName);
   if (attrValue == null || attrValue == '') attrValue = s3_callxml_nonExistingAttrString;
    valueSpan.appendChild(document.createTextNode(attrValue));
    valueSpan.s3_callxml_inlineAttributeName = xmlAttributeName;
    valueSpan.style.cursor = 'pointer'; valueSpan.style.backgroundColor = '#FFF';
    valueSpan.onclick = function(e) { s3_callxml_editAttribute(apiUrl, attributeContainer, valueSpan); };
    valueSpan.s3_callxml_xmlElement = xmlElement;
   valueSpan.s3_callxml_xmlAttributeName = xmlAttributeName;
}
function s3_callxml_appendInlineAttributes(apiUrl, inlineAttributesContainer, xmlElement) {
    var tagName = xmlElement.tagName;
    var xmlAttributes = xmlElement.attributes;
    if (xmlAttributes)
        for (var i = 0, n = xmlAttributes.length; i < n; i++) {
            s3_callxml_appendInlineAttribute(apiUrl, inlineAttributesContainer, xmlElement, xmlAttributes[i].nodeName);
        }
    for (var j = 0, n = s3_callXmlActionsInfoArray.length; j < n; j++) {
      var callXmlActionsInfo = s3_callXmlActionsInfoArray[j];
       if (tagName == callXmlActionsInfo.getAttribute('tag')) {
        var requiredAttrs = callXmlActionsInfo.getAttribute('requiredAttrs');
        var requiredAttrsArr = requiredAttrs.split(';');
         for (var i = 0; i < requiredAttrsArr.length; i++) {
           if (requiredAttrsArr[i].length != 0 && !xmlAttributes.getNamedItem(requiredAttrsArr[i]))  	      s3_callxml_appendInlineAttribute(apiUrl, inlineAttributesContainer, xmlElement, requiredAttrsArr[i]);
         }
      }
   }
}
function s3_callxml_addNewElement_loadHelp(tagName, container, apiUrl) {
  var div = document.createElement('div');
  var apiUrlQuery = apiUrl.split('?')[1];
  var callXmlElementHelpUrl = '/API/MainViewModel/CallXmlActionDocs/' + tagName + '/HtmlForAddNewUi?' + apiUrlQuery;
  var request = new XMLHttpRequest();
  request.open('GET', callXmlElementHelpUrl, true); 
  request.onreadystatechange = function() {
    if (request.readyState == 4) {
        if (request.status == 200) {
          div.innerHTML = request.responseText;
          container.appendChild(div);
        }
     }
  }
  request.send(null);
 return div;
}
function s3_callxml_addNewElement(tagName, removeAddNewUiFunc, callxmlElementToInsertAfter, parentCallXmlElement, savingStatusPanel, apiUrl, containerTableRowToInsertAfter, container_Inner) {
  var children = parentCallXmlElement.children;  if (!children) children = parentCallXmlElement.childNodes;
  var parentCallXmlElementWasEmpty = children.length == 0;
  var newCallXmlElement = parentCallXmlElement.ownerDocument.createElement(tagName);
  if (!callxmlElementToInsertAfter) parentCallXmlElement.insertBefore(newCallXmlElement, parentCallXmlElement.firstChild);
  else {
    if (callxmlElementToInsertAfter.nextSibling) parentCallXmlElement.insertBefore(newCallXmlElement, callxmlElementToInsertAfter.nextSibling);
    else parentCallXmlElement.appendChild(newCallXmlElement);
  }
  savingStatusPanel.innerText = 'saving...';
  s3_callxml_save(apiUrl, parentCallXmlElement.ownerDocument, function() {
    removeAddNewUiFunc();
   if (!containerTableRowToInsertAfter) {
     if (!container_Inner) throw 'invalid argument container_Inner';
     if (parentCallXmlElementWasEmpty) s3_callxml_appendCallXmlElements(apiUrl, container_Inner, parentCallXmlElement, false);
     else {
       var table = container_Inner.getElementsByTagName('table')[0];
       if (!table) table = container_Inner.parentNode.getElementsByTagName('table')[0];
       if (!table) throw 'invalid container_Inner: no table inside';
       s3_callxml_appendCallXmlElementRow(newCallXmlElement, parentCallXmlElement, table, table.childNodes[0], apiUrl, '[new]', true);
     }
   }
    else s3_callxml_appendCallXmlElementRow(newCallXmlElement, parentCallXmlElement, containerTableRowToInsertAfter.parentNode, containerTableRowToInsertAfter, apiUrl, '[new]', false);
  });
}
function s3_callxml_loadNewElements(container, removeAddNewUiFunc, callxmlElementToInsertAfter, parentCallXmlElement, savingStatusPanel, apiUrl, containerTableRowToInsertAfter, container_Inner) {
  var div = document.createElement('div'); container.appendChild(div);
  div.style.height = '150px'; div.style.overflowY = 'scroll'; div.style.resize = 'vertical';
      for (var i = 0, max = s3_callXmlActionsInfoArray.length; i < max; i++) {
        function loop(callXmlActionsInfo) {
          var childSpan = document.createElement('span');
          childSpan.style.padding = '1px'; childSpan.style.backgroundColor = '#EEE'; childSpan.style.lineHeight = '150%';
          var tagB = document.createElement('b'); childSpan.appendChild(tagB);
          tagB.setAttribute('title', 'Click to add');
          tagB.style.cursor = 'pointer';
          var tagName = callXmlActionsInfo.getAttribute('tag');
          tagB.appendChild(document.createTextNode(tagName));
          tagB.onclick = function(e) { s3_callxml_addNewElement(tagName, removeAddNewUiFunc, callxmlElementToInsertAfter, parentCallXmlElement, savingStatusPanel, apiUrl, containerTableRowToInsertAfter, container_Inner); };
          var helpButton = document.createElement('a'); childSpan.appendChild(helpButton);
          helpButton.style.margin = '2px'; helpButton.style.textDecoration = 'none'; helpButton.style.cursor = 'pointer'; helpButton.style.backgroundColor = '#EEE'; helpButton.style.fontSize = '0.6em';
          helpButton.innerHTML = '&#x25BC;'; helpButton.title = 'View documentation';
         helpButton.s3_callxml_opened = false;
          helpButton.onclick = function(e) {
            if (helpButton.s3_callxml_opened == false) {
               helpButton.innerHTML = '&#x25B2;'; helpButton.s3_callxml_opened = true;
               helpButton.s3_callxml_helpContent = s3_callxml_addNewElement_loadHelp(tagName, childSpan, apiUrl);
           } else {
              helpButton.s3_callxml_opened = false;
              helpButton.innerHTML = '&#x25BC;';
              childSpan.removeChild(helpButton.s3_callxml_helpContent);
           }
          };
          div.appendChild(childSpan);
          div.appendChild(document.createTextNode(' '));
        }
        loop(s3_callXmlActionsInfoArray[i]);
   }
}
function s3_callxml_addNewElementButtonClicked_Inner(apiUrl, container, callxmlElement) {
  var addNewPanel = document.createElement('div');
  var removeAddNewUiFunc = function () { container.removeChild(addNewPanel); };
  addNewPanel.style.border = s3_callxml_editBorderStyle; addNewPanel.style.borderRadius = '2px'; addNewPanel.style.backgroundColor = '#FFF'; addNewPanel.style.margin = '3px'; addNewPanel.style.padding = '3px';
  var cancelButton = document.createElement('a'); cancelButton.appendChild(document.createTextNode('Cancel'));
  cancelButton.style.textDecoration = 'none'; cancelButton.style.padding = '0px 3px'; cancelButton.style.border = '1px solid #555'; cancelButton.style.borderRadius = '3px'; cancelButton.style.margin = '3px'; cancelButton.style.cursor = 'pointer'; cancelButton.style.backgroundColor = '#EEE'; cancelButton.style.lineHeight = '180%';
  addNewPanel.appendChild(document.createTextNode('Click on element to add it to the script. '));
  addNewPanel.appendChild(cancelButton);
  var savingStatusPanel = document.createElement('span'); addNewPanel.appendChild(savingStatusPanel);
  s3_callxml_loadNewElements(addNewPanel, removeAddNewUiFunc, null, callxmlElement, savingStatusPanel, apiUrl, null, container);
  container.appendChild(addNewPanel);
  cancelButton.onclick = function(e) { removeAddNewUiFunc(); };
}
function s3_callxml_addNewElementButtonClicked(containerTableRowToInsertAfter, callxmlElementToInsertAfter, parentCallXmlElement, apiUrl) {
  var table = containerTableRowToInsertAfter.parentNode;
  var newTR = table.insertRow(containerTableRowToInsertAfter.rowIndex+1);
  var addNewPanel = document.createElement('div');
  var newTD = newTR.insertCell(0); newTD.colSpan = '3'; newTD.appendChild(addNewPanel);
  var removeAddNewUiFunc = function () { table.deleteRow(newTR.rowIndex); };
  addNewPanel.style.border = s3_callxml_editBorderStyle; addNewPanel.style.backgroundColor = '#FFF'; addNewPanel.style.margin = '3px'; addNewPanel.style.padding = '3px';
  var cancelButton = document.createElement('a'); cancelButton.innerText = 'Cancel';
  cancelButton.style.textDecoration = 'none'; cancelButton.style.padding = '0px 3px'; cancelButton.style.border = '1px solid #555'; cancelButton.style.borderRadius = '3px'; cancelButton.style.margin = '3px'; cancelButton.style.cursor = 'pointer'; cancelButton.style.backgroundColor = '#EEE'; cancelButton.style.lineHeight = '180%';
  addNewPanel.appendChild(document.createTextNode('Click on element to add it to the script. '));
  addNewPanel.appendChild(cancelButton);
  var savingStatusPanel = document.createElement('span'); addNewPanel.appendChild(savingStatusPanel);
  s3_callxml_loadNewElements(addNewPanel, removeAddNewUiFunc, callxmlElementToInsertAfter, parentCallXmlElement, savingStatusPanel, apiUrl, containerTableRowToInsertAfter, null);
  table.insertRow();
  if (containerTableRowToInsertAfter.nextSibling) table.insertBefore(newTR, containerTableRowToInsertAfter.nextSibling);
  else table.appendChild(newTR);
  cancelButton.onclick = function(e) { removeAddNewUiFunc(); };
}
function s3_callxml_appendAddNewElementButton(apiUrl, container, containerTableRowToInsertAfter, callxmlElementToInsertAfter, parentCallXmlElement) {
  var button = document.createElement('a'); container.appendChild(button);
  button.style.padding = '0px 3px'; button.style.textDecoration = 'none';
  button.style.border = '1px solid #555'; button.style.borderRadius = '1px'; button.style.cursor = 'pointer'; button.style.backgroundColor = '#EEE';
  button.appendChild(document.createTextNode('+'));
  button.title = 'Add new script element after this one';
  button.onclick = function(e) { s3_callxml_addNewElementButtonClicked(containerTableRowToInsertAfter, callxmlElementToInsertAfter, parentCallXmlElement, apiUrl); };
}
function s3_callxml_appendAddNewElementButton_Inner_IfNeeded(apiUrl, container, callxmlElement) {
    if (!s3_callxml_mayContainChildren(callxmlElement.tagName)) return;
   var button = document.createElement('a'); container.appendChild(button);
   button.style.padding = '0px 3px'; button.style.textDecoration = 'none'; button.style.cursor = 'pointer'; button.style.backgroundColor = '#EEE';
   button.appendChild(document.createTextNode('+'));
   button.title = 'Add new child script element into this one';
  var addNewGuiContainer = document.createElement('span'); container.appendChild(addNewGuiContainer);   button.onclick = function(e) { s3_callxml_addNewElementButtonClicked_Inner(apiUrl, addNewGuiContainer, callxmlElement); };
}
function s3_callxml_deleteElement(deleteButton, callxmlElement, parentCallXmlElement, elementsTable, apiUrl, row) {
  parentCallXmlElement.removeChild(callxmlElement);
  deleteButton.innerText = 'saving...';
  s3_callxml_save(apiUrl, parentCallXmlElement.ownerDocument, function() {
     elementsTable.deleteRow(row.rowIndex);
  });
}
     function s3_callxml_CreateAttributeEditFieldSaveButton(apiUrl, edit, attrName, callxmlElement, inlineAttributesContainer, hideContentFunc) {
       if (edit.s3_callxml_shownSaveButton == true) return; edit.s3_callxml_shownSaveButton = true;
      var saveButton = document.createElement('a'); edit.parentNode.insertBefore(saveButton, edit.nextSibling);
       saveButton.setAttribute('class', 'saveButton');
       saveButton.appendChild(document.createTextNode('OK'));
       saveButton.style.cursor = 'pointer';
      var saveFunc = function () {
        callxmlElement.setAttribute(attrName, edit.value);
        saveButton.innerText='saving...';
         s3_callxml_save(apiUrl, callxmlElement.ownerDocument, function() {
           var foundInlineAttributeSpan = false;
           var inlineAttributeSpans = inlineAttributesContainer.getElementsByTagName('span');
            for (var i = 0, max=inlineAttributeSpans.length; i < max; i++) {
               var inlineAttributeSpan = inlineAttributeSpans[i];
              if (inlineAttributeSpan.s3_callxml_inlineAttributeName == attrName) { inlineAttributeSpan.innerText = edit.value; foundInlineAttributeSpan = true; }
           }
           if (foundInlineAttributeSpan == false) s3_callxml_appendInlineAttribute(apiUrl, inlineAttributesContainer, callxmlElement, attrName);
           edit.s3_callxml_shownSaveButton = false;
           edit.parentNode.removeChild(saveButton);
           hideContentFunc();
        });
      };
       saveButton.onclick = function(e) { saveFunc(); };
      s3_waitForEnterKey(edit, saveFunc);
    }
       function s3_callxml_InitializeAttributeEditFields(apiUrl, container, callxmlElement, inlineAttributesContainer, hideContentFunc) {
         var fields = container.getElementsByTagName('input');
         for (var i=0, max=fields.length; i < max; i++) {
           var field = fields[i];
            var attrName = field.getAttribute('s3_callxml_attrName');
           field.value = callxmlElement.getAttribute(attrName);
           s3_callxml_resizeEditor(field);
           s3_handleEditorTextChange(field, function(ed) {
                  s3_callxml_CreateAttributeEditFieldSaveButton(apiUrl, ed, ed.getAttribute('s3_callxml_attrName'),                      callxmlElement, inlineAttributesContainer, hideContentFunc);
                  s3_callxml_resizeEditor(ed); 
            });
         }
       }
function s3_callxml_existingElement_loadHelp(apiUrl, tagName, container, callxmlElement, inlineAttributesContainer, hideContentFunc) {
  var div = document.createElement('div');
  div.style.border = s3_callxml_editBorderStyle; div.style.padding = '3px';
  var apiUrlQuery = apiUrl.split('?')[1];
  var callXmlElementHelpUrl = '/API/MainViewModel/CallXmlActionDocs/' + tagName + '/HtmlForExistingElementHelp?' + apiUrlQuery;
  var request = new XMLHttpRequest();
  request.open('GET', callXmlElementHelpUrl, true); 
  request.onreadystatechange = function() {
    if (request.readyState == 4) {
        if (request.status == 200) {
          div.innerHTML = request.responseText;
         s3_callxml_InitializeAttributeEditFields(apiUrl, div, callxmlElement, inlineAttributesContainer, hideContentFunc);
          container.appendChild(div);
        }
     }
  }
  request.send(null);
 return div;
}
function s3_callxml_existingElement_loadAttrs(apiUrl, tagName, container, callxmlElement, inlineAttributesContainer, hideContentFunc) {
  var div = document.createElement('div');
  div.style.border = s3_callxml_editBorderStyle; div.style.padding = '3px';
  var apiUrlQuery = apiUrl.split('?')[1];
  var callXmlElementHelpUrl = '/API/MainViewModel/CallXmlActionDocs/' + tagName + '/HtmlForExistingElementFullParameters?' + apiUrlQuery;
  var request = new XMLHttpRequest();
  request.open('GET', callXmlElementHelpUrl, true); 
  request.onreadystatechange = function() {
    if (request.readyState == 4) {
        if (request.status == 200) {
          div.innerHTML = request.responseText;
         s3_callxml_InitializeAttributeEditFields(apiUrl, div, callxmlElement, inlineAttributesContainer, hideContentFunc);
          container.appendChild(div);
        }
     }
  }
  request.send(null);
 return div;
}
function s3_callxml_appendCallXmlElementRow(callxmlElement, parentCallXmlElement, elementsTable, containerTableRowToInsertAfter, apiUrl, stepNumber, insertIntoBeginning) {
    var row = document.createElement('tr');
   if (insertIntoBeginning) row = elementsTable.insertRow(0);   else {      if (!containerTableRowToInsertAfter) row = elementsTable.insertRow(elementsTable.rows.length);
      else {
        if (containerTableRowToInsertAfter.nextSibling) elementsTable.insertBefore(row, containerTableRowToInsertAfter.nextSibling);
        else elementsTable.appendChild(row);      }
   }    var cell0 = row.insertCell(0);
    if (stepNumber != 0) cell0.appendChild(document.createTextNode('step#' + stepNumber + ': '));
    var cell1 = row.insertCell(1);
    var callxmlElementContainer = s3_callxml_appendBox(cell1, callxmlElement.tagName, '#FFF', '#FFF');
    var inlineAttributesContainer = document.createElement('span'); callxmlElementContainer.appendChild(inlineAttributesContainer);
    s3_callxml_appendInlineAttributes(apiUrl, inlineAttributesContainer, callxmlElement);
   var attributesAndHelpContainer = document.createElement('span');
    var attributesButton = document.createElement('a'); callxmlElementContainer.appendChild(attributesButton);
    attributesButton.style.margin = '1px'; attributesButton.style.padding = '0px 3px'; attributesButton.style.textDecoration = 'none'; attributesButton.style.fontSize = '0.6em'; attributesButton.style.cursor = 'pointer'; attributesButton.style.backgroundColor = '#EEE';
    attributesButton.innerHTML = '&#x25BC;';
    attributesButton.title = 'Edit all parameters';
    attributesButton.s3_callxml_opened = false;
   var hideAttributesContent = function() {
         attributesButton.s3_callxml_opened = false;
         attributesButton.innerHTML = '&#x25BC;';
         attributesAndHelpContainer.removeChild(attributesButton.s3_callxml_attrsContent);
   };
    attributesButton.onclick = function(e) {
      if (attributesButton.s3_callxml_opened == false) {
         attributesButton.innerHTML = '&#x25B2;'; attributesButton.s3_callxml_opened = true;
        attributesButton.s3_callxml_attrsContent = s3_callxml_existingElement_loadAttrs(apiUrl, callxmlElement.tagName, attributesAndHelpContainer, callxmlElement, inlineAttributesContainer, hideAttributesContent);
      } else { hideAttributesContent(); }
    };
    var helpButton = document.createElement('a'); callxmlElementContainer.appendChild(helpButton);
    helpButton.style.margin = '1px'; helpButton.style.padding = '0px 3px'; helpButton.style.textDecoration = 'none'; helpButton.style.fontSize = '0.6em'; helpButton.style.cursor = 'pointer'; helpButton.style.backgroundColor = '#EEE';
    helpButton.innerHTML = '?&#x25BC;';
    helpButton.title = 'Show help';
    helpButton.s3_callxml_opened = false;
   var hideHelpContent = function() {
         helpButton.s3_callxml_opened = false;
         helpButton.innerHTML = '?&#x25BC;';
         attributesAndHelpContainer.removeChild(helpButton.s3_callxml_helpContent);
   };
    helpButton.onclick = function(e) {
      if (helpButton.s3_callxml_opened == false) {
         helpButton.innerHTML = '?&#x25B2;'; helpButton.s3_callxml_opened = true;
         helpButton.s3_callxml_helpContent = s3_callxml_existingElement_loadHelp(apiUrl, callxmlElement.tagName, attributesAndHelpContainer, callxmlElement, inlineAttributesContainer, hideHelpContent);
      } else { hideHelpContent(); }
    };
    var deleteButton = document.createElement('a'); callxmlElementContainer.appendChild(deleteButton);
    deleteButton.style.margin = '1px'; deleteButton.style.padding = '0px 3px'; deleteButton.style.textDecoration = 'none'; deleteButton.style.cursor = 'pointer'; deleteButton.style.backgroundColor = '#EEE';
    deleteButton.innerHTML = '&#x2716;';
    deleteButton.title = 'Delete';
    deleteButton.onclick = function(e) { 
     if (confirm('Do you really want to delete the script element ""' + callxmlElement.tagName + '""?') == true) s3_callxml_deleteElement(deleteButton, callxmlElement, parentCallXmlElement, elementsTable, apiUrl, row);
   };
    s3_callxml_appendAddNewElementButton_Inner_IfNeeded(apiUrl, callxmlElementContainer, callxmlElement);
    callxmlElementContainer.appendChild(attributesAndHelpContainer);
    s3_callxml_appendCallXmlElements(apiUrl, callxmlElementContainer, callxmlElement, false);
    var cell2 = document.createElement('td'); row.appendChild(cell2);
    s3_callxml_appendAddNewElementButton(apiUrl, cell2, row, callxmlElement, parentCallXmlElement);
}
function s3_callxml_appendCallXmlElements(apiUrl, container, parentCallXmlElement, appendStartFinishElements) {
  var children = parentCallXmlElement.children;  if (!children) children = parentCallXmlElement.childNodes;
   var callxmlElementsArray = [];
   for (var i = 0, max = children.length; i < max; i++)
      callxmlElementsArray.push(children[i]);
  if (callxmlElementsArray.length == 0 && appendStartFinishElements == false) return;
  var elementsTable = document.createElement('table');
  elementsTable.style.backgroundColor = '#EEE'; elementsTable.style.padding = '10px'; elementsTable.style.margin = '2px 0px';
  container.appendChild(elementsTable);
  if (appendStartFinishElements) {
    var r0 = elementsTable.insertRow(0);
    var d0 = r0.insertCell(0);
    var d1 = r0.insertCell(1);
    s3_callxml_appendBox(d1, 'start', '#FFF', '#FFF');    var d2 = r0.insertCell(2);
    s3_callxml_appendAddNewElementButton(apiUrl, d2, r0, null, parentCallXmlElement);
  }
  var childrenAreSteps = s3_callxml_mayContainSteps(parentCallXmlElement.tagName);
  var stepNumber = 0; if (childrenAreSteps) stepNumber = 1;
  for (var i = 0, max = callxmlElementsArray.length; i < max; i++)  {
    if (callxmlElementsArray[i].nodeTypeString != 'comment' && callxmlElementsArray[i].nodeTypeString != 'text') {
        s3_callxml_appendCallXmlElementRow(callxmlElementsArray[i], parentCallXmlElement, elementsTable, null, apiUrl, stepNumber, false);
        if (childrenAreSteps) stepNumber++;
    }
  }
  if (appendStartFinishElements) {
    var r0 = elementsTable.insertRow(elementsTable.rows.length);
    var d0 = r0.insertCell(0);
    var d1 = r0.insertCell(1);
    s3_callxml_appendBox(d1, 'finish', '#FFF', '#FFF');  }
}
function s3_callxml_display(apiUrl, rootDiv, callXmlDoc, authToken) {
  if (!callXmlDoc || !callXmlDoc.documentElement) { rootDiv.innerHTML = 'Could not load CallXML script from the server'; return; }
  var request = new XMLHttpRequest();
  request.open('GET', '/API/MainViewModel/CallXmlActionsInfoXml?authToken=' + authToken, true); 
  if (request.overrideMimeType) request.overrideMimeType('text/xml');
  request.onreadystatechange = function() {
    if (request.readyState == 4) {
        if (request.status == 200) {
          if (!request.responseXML || !request.responseXML.documentElement) { rootDiv.innerHTML = 'Could not load data from the server'; return; }
         var children = request.responseXML.documentElement.children;
         if (!children) children = request.responseXML.documentElement.childNodes;
          s3_callXmlActionsInfoArray = [];
         for (var i = 0, max = children.length; i < max; i++)
              s3_callXmlActionsInfoArray.push(children[i]);
          rootDiv.innerHTML = '';
          s3_callxml_appendCallXmlElements(apiUrl, rootDiv, callXmlDoc.documentElement, true);
       }
   }
 };
 request.send(null);
}
function s3_callxml_load(apiUrl, divId, authToken) {
  apiUrl = apiUrl + '?rnd=' + (Math.random() + 1).toString(36).substring(7) + '&authToken=' + authToken;
 var request = new XMLHttpRequest();
  request.open('GET', apiUrl, true); 
  if (request.overrideMimeType) request.overrideMimeType('text/xml');
  request.onreadystatechange = function() {
    if (request.readyState == 4) {
        if (request.status == 200) {
          s3_callxml_display(apiUrl, document.getElementById(divId), request.responseXML, authToken);
        }
     }
  }
  request.send(null);
}";

    /// <summary>
    /// Returns markup only. The editor starts when the browser runs the inline script, which finds
    /// the div by id and replaces its 'loading...' text once both XML replies arrive. The 'value'
    /// attribute of e supplies the path below /API/. That one path serves the GET that loads the
    /// script and every PUT that saves it. Its query string, with the rnd and authToken parameters
    /// added in the browser, is reused when the help, parameter and add-new panels fetch their
    /// HTML.
    /// </summary>
    public static string Render(XElement e)
    {
      // The explicit string conversion of XAttribute yields null when the attribute is absent.
      // Concatenating null with "/API/" below then gives just "/API/", so Render still returns
      // markup and the browser requests that bare path.
      var apiUrl = (string)e.Attribute("value");
      // A fresh GUID on each call keeps the div id unique when several editors share one page, and
      // s3_callxml_load looks the div up by this id. The default GUID text holds only hex digits
      // and hyphens. That is why it goes into both the id attribute and the JavaScript string
      // literal without passing through JsStringEncode.
      var divId = Guid.NewGuid().ToString();
      // In the format string, {0} is the div id, {1} the escaped API path and {2} the whole client
      // script. string.Format scans only its format string for braces, so the many braces inside
      // the script, passed as an argument, are copied through untouched. The path lands inside a
      // single-quoted JavaScript literal within an HTML script element, so it has to be encoded
      // for both contexts before insertion. The library text precedes the s3_callxml_load call in
      // the same block, so the call sees every function and global it needs.
      return string.Format(
@"<div id='{0}' style='background-color: #EEE; padding: 5px;' >loading...</div><script language='javascript'>    {2}    s3_callxml_load('{1}', '{0}', '');</script>",
divId, JsStringEncode("/API/" + apiUrl), jsFunctions);
    }

    private static string JsStringEncode(string s)
    {
      // The initial capacity equals the input length, which fits the output exactly when nothing
      // needs escaping. Each escaped character adds five extra characters, and the builder grows
      // as needed.
      var sb = new StringBuilder(s.Length);
      // Iterates UTF-16 code units, so both halves of a surrogate pair are copied through
      // unchanged, since neither matches any character in the test.
      foreach (var c in s)
      {
        if (c < 0x20 || c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
          sb.Append("\\u").Append(((int)c).ToString("x4"));
        else
          sb.Append(c);
      }
      // Returns the encoded text without surrounding quotes. Render supplies the single quotes
      // around it in the generated s3_callxml_load call.
      return sb.ToString();
    }
  }
}
